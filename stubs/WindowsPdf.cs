// Stand-in for Windows' own PDF renderer (Windows.Data.Pdf) and the WinRT stream types that
// PdfPrinter uses, which net48 under Mono lacks. Just the members PdfPrinter calls; the work goes
// to poppler-utils: pdfinfo reads the page count and sizes, pdftoppm renders a page to PNG.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace System
{
    /// <summary>WinRT's async results are plain tasks here, so AsTask hands the task on.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this Task task) => task;
        public static Task<T> AsTask<T>(this Task<T> task) => task;
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A growable byte buffer; its input and output streams read and write it in place.</summary>
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        private readonly MemoryStream _data = new();
        public ulong Size => (ulong)_data.Length;
        public Stream GetOutputStreamAt(ulong position) { _data.Position = (long)position; return _data; }
        public Stream GetInputStreamAt(ulong position) { _data.Position = (long)position; return _data; }
        internal byte[] ToArray() => _data.ToArray();
        public void Dispose() => _data.Dispose();
    }

    public sealed class DataWriter : IDisposable
    {
        private Stream? _stream;
        private readonly MemoryStream _pending = new();
        public DataWriter(Stream stream) => _stream = stream;
        public void WriteBytes(byte[] value) => _pending.Write(value, 0, value.Length);

        /// <summary>Writes the buffered bytes to the stream and returns how many there were.</summary>
        public Task<uint> StoreAsync()
        {
            uint n = (uint)_pending.Length;
            _pending.WriteTo(_stream!);
            _pending.SetLength(0);
            return Task.FromResult(n);
        }

        public Task<bool> FlushAsync() { _stream!.Flush(); return Task.FromResult(true); }
        public Stream? DetachStream() { var s = _stream; _stream = null; return s; }
        // The stream belongs to its InMemoryRandomAccessStream, which disposes it.
        public void Dispose() => _stream = null;
    }

    public sealed class DataReader : IDisposable
    {
        private Stream? _stream;
        private readonly MemoryStream _loaded = new();
        public DataReader(Stream stream) => _stream = stream;

        /// <summary>Reads up to count bytes from the stream and returns how many came.</summary>
        public Task<uint> LoadAsync(uint count)
        {
            var buf = new byte[count];
            int got = 0, n;
            while (got < buf.Length && (n = _stream!.Read(buf, got, buf.Length - got)) > 0) got += n;
            long next = _loaded.Position;
            _loaded.Seek(0, SeekOrigin.End);
            _loaded.Write(buf, 0, got);
            _loaded.Position = next;
            return Task.FromResult((uint)got);
        }

        public void ReadBytes(byte[] value)
        {
            if (_loaded.Length - _loaded.Position < value.Length) throw new InvalidOperationException("The loaded data is shorter than the buffer.");
            _loaded.Read(value, 0, value.Length);
        }

        public void Dispose() => _stream = null;
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        /// <summary>pdftoppm paints every page on white, the one background PdfPrinter asks for.</summary>
        public Windows.UI.Color BackgroundColor { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly byte[] _pdf;
        private readonly Windows.Foundation.Size[] _sizes;
        private PdfDocument(byte[] pdf, Windows.Foundation.Size[] sizes) { _pdf = pdf; _sizes = sizes; }

        public uint PageCount => (uint)_sizes.Length;
        public PdfPage GetPage(uint index) => new(_pdf, (int)index + 1, _sizes[index]);

        /// <summary>Fails when poppler cannot read the bytes as a PDF.</summary>
        public static Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream) => Task.Run(() =>
        {
            var pdf = stream.ToArray();
            var info = Encoding.UTF8.GetString(Poppler.Run("pdfinfo", "-f 1 -l 9999 -", pdf));
            int pages = int.Parse(Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value);
            var sizes = new Windows.Foundation.Size[pages];
            foreach (Match m in Regex.Matches(info, @"^Page\s+(\d+) size:\s*([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline))
                if (int.Parse(m.Groups[1].Value) is var k && k >= 1 && k <= pages)
                    // PDF points (1/72 inch) become the 1/96-inch units PdfPage.Size reports.
                    sizes[k - 1] = new(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72,
                                       double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * 96 / 72);
            return new PdfDocument(pdf, sizes);
        });
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly byte[] _pdf;
        private readonly int _number;
        internal PdfPage(byte[] pdf, int number, Windows.Foundation.Size size) { _pdf = pdf; _number = number; Size = size; }

        public Windows.Foundation.Size Size { get; }

        /// <summary>Renders this page as PNG at the requested pixel size into the stream.</summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options) => Task.Run(() =>
        {
            var png = Poppler.Run("pdftoppm",
                $"-f {_number} -l {_number} -singlefile -scale-to-x {options.DestinationWidth} -scale-to-y {options.DestinationHeight} -png -", _pdf);
            var s = output.GetOutputStreamAt(0);
            s.Write(png, 0, png.Length);
        });

        public void Dispose() { }
    }

    internal static class Poppler
    {
        /// <summary>Runs a poppler tool with the PDF on stdin; its stdout, or an exception with its stderr.</summary>
        public static byte[] Run(string tool, string args, byte[] stdin)
        {
            var psi = new ProcessStartInfo(tool, args)
            {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            var error = p.StandardError.ReadToEndAsync();
            var feed = Task.Run(() =>
            {
                try { p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length); p.StandardInput.Close(); }
                catch (IOException) { }   // the tool stopped reading: its exit code tells why
            });
            var output = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(output);
            p.WaitForExit();
            feed.Wait();
            if (p.ExitCode != 0) throw new InvalidDataException($"{tool}: {error.Result.Trim()}");
            return output.ToArray();
        }
    }
}
