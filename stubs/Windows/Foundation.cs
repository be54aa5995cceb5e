// Stand-in for the Windows runtime namespaces (Microsoft.Windows.SDK.Contracts / System.Runtime.WindowsRuntime),
// which no package registry here serves. The OS's OCR engine and PDF renderer are not rebuilt: they report that
// they are unavailable. The in-memory stream, the data reader and the data writer do their real work.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncInfo { AsyncStatus Status { get; } void Cancel(); void Close(); }
    public interface IAsyncAction : IAsyncInfo { void GetResults(); }
    public interface IAsyncOperation<T> : IAsyncInfo { T GetResults(); }

    public struct Size { public double Width { get; set; } public double Height { get; set; } }

    /// <summary>An operation that has already run when it is handed out.</summary>
    internal sealed class Done<T> : IAsyncOperation<T>, IAsyncAction
    {
        private readonly T result; private readonly Exception error;
        public AsyncStatus Status { get; private set; }
        /// <summary>
        /// Runs the work at once inside the constructor, so the operation is already Completed or
        /// Error when it is handed out and Cancel never changes it; Windows runs such operations
        /// asynchronously and reports Started until they finish.
        /// </summary>
        public Done(Func<T> run)
        {
            try { result = run(); Status = AsyncStatus.Completed; }
            catch (Exception e) { error = e; Status = AsyncStatus.Error; }
        }
        public void Cancel() { if (Status == AsyncStatus.Started) Status = AsyncStatus.Canceled; }
        public void Close() { }
        public T GetResults()
        {
            if (Status == AsyncStatus.Canceled) throw new OperationCanceledException();
            if (error != null) throw error;
            return result;
        }
        void IAsyncAction.GetResults() { GetResults(); }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly System.IO.MemoryStream Memory = new System.IO.MemoryStream();
        public ulong Size => (ulong)Memory.Length;
        public void Seek(ulong position) { Memory.Position = (long)position; }
        public void Dispose() { Memory.Dispose(); }
    }

    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream stream; private readonly System.IO.MemoryStream pending = new System.IO.MemoryStream();
        public DataWriter(InMemoryRandomAccessStream stream) { this.stream = stream; }
        public void WriteBytes(byte[] value) { pending.Write(value, 0, value.Length); }
        public IAsyncOperation<uint> StoreAsync() => new Done<uint>(() =>
        {
            uint stored = (uint)pending.Length; pending.WriteTo(stream.Memory); pending.SetLength(0); return stored;
        });
        public InMemoryRandomAccessStream DetachStream() { var detached = stream; stream = null; return detached; }
        public void Dispose() { stream?.Dispose(); stream = null; }
    }

    public sealed class DataReader : IDisposable
    {
        private InMemoryRandomAccessStream stream; private byte[] loaded = new byte[0]; private int position;
        public DataReader(InMemoryRandomAccessStream stream) { this.stream = stream; }
        public IAsyncOperation<uint> LoadAsync(uint count) => new Done<uint>(() =>
        {
            var buffer = new byte[count]; int read = 0, n;
            while (read < buffer.Length && (n = stream.Memory.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            Array.Resize(ref buffer, read); loaded = buffer; position = 0; return (uint)read;
        });
        public void ReadBytes(byte[] value)
        {
            if (loaded.Length - position < value.Length) throw new InvalidOperationException("The data reader has not loaded that many bytes.");
            Array.Copy(loaded, position, value, 0, value.Length); position += value.Length;
        }
        public InMemoryRandomAccessStream DetachStream() { var detached = stream; stream = null; return detached; }
        public void Dispose() { stream?.Dispose(); stream = null; }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied }
    public enum ExifOrientationMode { RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }
    public sealed class BitmapTransform { public uint ScaledWidth { get; set; } public uint ScaledHeight { get; set; } }
    public sealed class SoftwareBitmap : IDisposable { public void Dispose() { } }

    public sealed class BitmapDecoder
    {
        public uint PixelWidth { get; private set; }
        public uint PixelHeight { get; private set; }
        /// <summary>
        /// Always yields an operation whose GetResults throws PlatformNotSupportedException, unlike
        /// Windows, which decodes the image in the stream.
        /// </summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) =>
            new Done<BitmapDecoder>(() => throw new PlatformNotSupportedException("Windows 图像解码组件不可用（替代实现）。"));
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha, BitmapTransform transform, ExifOrientationMode orientation, ColorManagementMode color) =>
            new Done<SoftwareBitmap>(() => throw new PlatformNotSupportedException("Windows 图像解码组件不可用（替代实现）。"));
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrLine { public string Text { get; set; } }
    public sealed class OcrResult { public IReadOnlyList<OcrLine> Lines { get; set; } = new OcrLine[0]; }

    public sealed class OcrEngine
    {
        /// <summary>The stand-in has no recognizer installed.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => new Language[0];
        public static uint MaxImageDimension => 10000;
        public static OcrEngine TryCreateFromLanguage(Language language) => null;
        /// <summary>
        /// Always fails with PlatformNotSupportedException when GetResults is called, whereas
        /// Windows returns the recognized lines.
        /// </summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new Done<OcrResult>(() => throw new PlatformNotSupportedException("Windows 文字识别引擎不可用（替代实现）。"));
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public sealed class PdfPageRenderOptions { public uint DestinationWidth { get; set; } }

    public sealed class PdfPage : IDisposable
    {
        public Size Size { get; } = new Size();
        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options) =>
            new Done<bool>(() => throw new PlatformNotSupportedException("Windows PDF 渲染组件不可用（替代实现）。"));
        public void Dispose() { }
    }

    public sealed class PdfDocument
    {
        public uint PageCount { get; private set; }
        public PdfPage GetPage(uint index) => throw new PlatformNotSupportedException("Windows PDF 渲染组件不可用（替代实现）。");
        /// <summary>
        /// Always fails with PlatformNotSupportedException when GetResults is called, where Windows
        /// parses the PDF; GetPage also throws instead of returning a page.
        /// </summary>
        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream) =>
            new Done<PdfDocument>(() => throw new PlatformNotSupportedException("Windows PDF 渲染组件不可用（替代实现）。"));
    }
}
