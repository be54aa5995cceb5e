/*
 * Reads an image file into memory under a 20 MB cap, then decodes it, shrinks it to fit the OCR
 * engine's size limit and returns the recognized text. ReadImage and Recognize are separate steps:
 * the caller passes the bytes from the first into the second, together with a language tag such as
 * one returned by Languages. Every Windows Runtime async call in Recognize goes through Wait,
 * which ties it to the cancellation token and closes it afterward.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace ObmeTia
{
    /// <summary>
    /// 使用 Windows 10/11 自带的离线 OCR，不修改模型请求，由调用方显式插入识别结果。
    /// </summary>
    internal static class LocalOcr
    {
        internal static async Task<byte[]> ReadImage(string path, CancellationToken token)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            using (MemoryStream memory = new MemoryStream())
            {
                // The declared length is checked before any read, so an oversized file fails at
                // once; the loop below still checks the running total against the same cap.
                if (stream.Length > 20 * 1024 * 1024) throw new IOException("单张 OCR 图片请控制在 20 MB 以内。");
                byte[] buffer = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (memory.Length + read > 20 * 1024 * 1024) throw new IOException("图片读取过程中超过大小限制。");
                    memory.Write(buffer, 0, read);
                }
                token.ThrowIfCancellationRequested();
                return memory.ToArray();
            }
        }

        internal static string[] Languages()
        {
            return OcrEngine.AvailableRecognizerLanguages.Select(x => x.LanguageTag).ToArray();
        }

        /// <summary>
        /// Polls every 20 ms instead of awaiting. Cancelling the token calls Cancel, which moves
        /// the operation out of Started so the loop ends, and the token check then throws
        /// OperationCanceledException instead of reading results. Close runs on every exit path.
        /// </summary>
        private static async Task<T> Wait<T>(IAsyncOperation<T> task, CancellationToken token)
        {
            using (token.Register(() => task.Cancel()))
            {
                try
                {
                    while (task.Status == AsyncStatus.Started) await Task.Delay(20).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return task.GetResults();
                }
                finally
                {
                    task.Close();
                }
            }
        }

        internal static async Task<string> Recognize(byte[] bytes, string language, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (bytes.Length > 20 * 1024 * 1024) throw new IOException("单张 OCR 图片请控制在 20 MB 以内。");
            OcrEngine engine = OcrEngine.TryCreateFromLanguage(new Language(language));
            if (engine == null) throw new InvalidOperationException("未安装该语言的 Windows 文字识别组件。");
            using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
            {
                using (DataWriter writer = new DataWriter(stream))
                {
                    writer.WriteBytes(bytes);
                    await Wait(writer.StoreAsync(), token).ConfigureAwait(false);
                    // Detaching before the writer is disposed keeps the stream open for the
                    // decoder that reads it next.
                    writer.DetachStream();
                }
                // Writing left the position at the end, so it is rewound before decoding.
                stream.Seek(0);
                BitmapDecoder decoder = await Wait(BitmapDecoder.CreateAsync(stream), token).ConfigureAwait(false);
                // The product is taken as ulong so two large uint sides cannot overflow; 8000 by
                // 4001 gives 32,008,000 pixels and is rejected.
                if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 32000000UL)
                    throw new IOException("图片像素过多，请裁剪需要识别的部分。");
                // The image is only ever shrunk, never enlarged: the longer side is mapped to
                // MaxImageDimension. If that limit were 10000, a 20000 by 1000 image gets scale
                // 0.5 and becomes 10000 by 500, and Max(1, ...) keeps a very thin side from
                // becoming zero.
                double scale = Math.Min(1d, OcrEngine.MaxImageDimension / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
                BitmapTransform transform = new BitmapTransform
                {
                    ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale),
                    ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale)
                };
                SoftwareBitmap bitmap = await Wait(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage), token).ConfigureAwait(false);
                using (bitmap)
                {
                    OcrResult result = await Wait(engine.RecognizeAsync(bitmap), token).ConfigureAwait(false);
                    // Each recognized line becomes one output line, so an image with no text
                    // yields an empty string.
                    return string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
                }
            }
        }
    }
}
