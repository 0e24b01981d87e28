/*
 * Immutable record describing one print job's status, timing, error and requesting origin.
 */
namespace CalvoNex.Agent;

using System;

public sealed record JobInfo(string JobId, string Status, string Printer, int Pages, int Copies, DateTimeOffset Created, DateTimeOffset? Finished, string? Error, string Origin);
