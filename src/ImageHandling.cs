/*
 * Holds the OCR notice text shown to users and decides, from the file extension alone, which image
 * files can be sent as the original image.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Web.Script.Serialization;
using System.Windows;
using Media = System.Windows.Media;
using WpfMath;
using ObmeTia;

namespace ObmeTia
{
    internal static class ImageHandling
    {
        internal const string OcrNotice =
            "仅提取图片中的文字，不分析图表、场景或图片含义。复杂公式、表格和手写内容可能识别不完整。" +
            "需要内容分析或图片编辑时，请选择“分析图片”并发送原图。";
        internal static bool SupportsOriginal(string path)
        {
            // Lowercasing makes the test case-insensitive; a path with no extension yields an
            // empty string and is rejected.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg" ||
                   extension == ".webp" || extension == ".gif";
        }
    }
}
