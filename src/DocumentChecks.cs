/*
 * Self-test for loading PDFs through PdfPages. Run drives the async Check to the end and writes
 * either a PASS line or the exception text to the given path, returning 0 or 1. Check opens an
 * in-memory two-page PDF built by Fixture, renders both pages and saves the first as PNG. It then
 * confirms that garbage bytes are rejected and that a pre-cancelled token aborts opening.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ObmeTia
{
    internal static class DocumentChecks
    {
        internal static byte[] Fixture()
        {
            var body = new System.Text.StringBuilder("%PDF-1.4\n");
            // Slot 0 stays unused, matching the free xref entry; slots 1 to 6 hold the offsets of
            // objects 1 to 6.
            int[] offsets = new int[7];
            string[] objects = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Resources << /Font << /F1 5 0 R >> >> /Contents 6 0 R >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Resources << /Font << /F1 5 0 R >> >> /Contents 6 0 R >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", "<< /Length 40 >>\nstream\nBT /F1 20 Tf 30 150 Td (Aiod PDF) Tj ET\nendstream" };
            // Each object's offset is the ASCII byte count of everything written before it, which
            // the xref table needs; object 1 starts at 9, just past the header line.
            for (int i = 0; i < objects.Length; i++) { offsets[i + 1] = System.Text.Encoding.ASCII.GetByteCount(body.ToString()); body.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n"); }
            int xref = System.Text.Encoding.ASCII.GetByteCount(body.ToString());
            body.Append("xref\n0 7\n0000000000 65535 f \n");
            for (int i = 1; i <= 6; i++) body.Append(offsets[i].ToString("0000000000") + " 00000 n \n");
            body.Append("trailer\n<< /Size 7 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");
            return System.Text.Encoding.ASCII.GetBytes(body.ToString());
        }

        public static int Run(string path)
        {
            try { Check(path).GetAwaiter().GetResult(); File.WriteAllText(path, "PASS: Windows native PDF load, 2 pages, page render, corruption rejection, cancellation"); return 0; }
            catch (Exception ex) { File.WriteAllText(path, ex.ToString()); return 1; }
        }

        async static System.Threading.Tasks.Task Check(string path)
        {
            using (var source = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            using (var pdf = await PdfPages.Open(Fixture(), source.Token))
            {
                if (pdf.Count != 2) throw new Exception("PDF page count");
                for (uint i = 0; i < 2; i++)
                {
                    var image = await pdf.Render(i, 900, source.Token);
                    if (image.PixelWidth < 800) throw new Exception("PDF render width");
                    if (i == 0) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); using (var file = File.Create(path + ".png")) encoder.Save(file); }
                }
            }
            bool rejected;
            // Any exception counts as rejection; the check fails only if the open succeeds.
            try { using (await PdfPages.Open(new byte[] { 1, 2, 3 }, CancellationToken.None)) rejected = false; } catch { rejected = true; }
            if (!rejected) throw new Exception("Corrupt PDF accepted");
            // The failure exception is thrown inside the try but still escapes, since only
            // OperationCanceledException is caught.
            using (var source = new CancellationTokenSource()) { source.Cancel(); try { using (await PdfPages.Open(Fixture(), source.Token)) { } throw new Exception("Cancellation ignored"); } catch (OperationCanceledException) { } }
        }
    }
}
