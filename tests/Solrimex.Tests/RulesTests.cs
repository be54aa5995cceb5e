/*
 * Checks the client's rules that need no server: the self-test mode, HTTPS origin parsing and
 * same-origin enforcement, update manifest signature checking, preview annotation text,
 * formula-to-text conversion, and the size limit and cancellation in OCR image reading. Sign
 * creates, with a test RSA key, the same key line and armored signature that
 * UpdateTrust.VerifyOpenSsh reads.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObmeTia;
using Xunit;

public class RulesTests
{
    [Fact]
    public void SelfTestModePasses() => Assert.Equal(0, SelfTests.Run());

    [Fact]
    public void OriginsAreHttpsAndRequestsStayOnThem()
    {
        // The surrounding spaces are trimmed, and the path and query are dropped. Only the scheme,
        // host and port are kept.
        Assert.Equal("https://gateway.example:8443/", UriSafety.ParseOrigin(" https://gateway.example:8443/path?x=1 ").AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => UriSafety.ParseOrigin("http://gateway.example"));
        Assert.Throws<InvalidOperationException>(() => UriSafety.ParseOrigin("gateway.example"));
        var origin = new Uri("https://gateway.example/");
        Assert.Equal("https://gateway.example/api/me", UriSafety.SameOrigin(origin, "/api/me").AbsoluteUri);
        Assert.Equal("https://gateway.example/api/x", UriSafety.SameOrigin(origin, "https://gateway.example/api/x").AbsoluteUri);
        // Each of these is rejected: another host, a scheme-relative URL that names another host,
        // and plain http on the same host.
        foreach (var other in new[] { "https://other.example/api/me", "//other.example/api/me", "http://gateway.example/api/me" })
            Assert.Throws<InvalidOperationException>(() => UriSafety.SameOrigin(origin, other));
    }

    static byte[] Field(params byte[][] fields)
    {
        using (var stream = new MemoryStream()) { foreach (var f in fields) UpdateTrust.Reader.Write(stream, f); return stream.ToArray(); }
    }

    static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
    static byte[] Join(params byte[][] parts) { using (var s = new MemoryStream()) { foreach (var p in parts) s.Write(p, 0, p.Length); return s.ToArray(); } }

    /// <summary>An OpenSSH key line and an `ssh-keygen -Y sign -n file` signature made with the test's own key.</summary>
    static (string key, string signature) Sign(string message, RSA rsa)
    {
        var p = rsa.ExportParameters(false);
        // The key blob is the name, then the exponent, then the modulus. A zero byte goes before
        // each number so that a set high bit is not read as a negative integer.
        var key = Field(Ascii("ssh-rsa"), Join(new byte[] { 0 }, p.Exponent), Join(new byte[] { 0 }, p.Modulus));
        byte[] digest; using (var sha = SHA512.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes(message));
        // The data actually signed is the SSHSIG magic, then the namespace "file", an empty
        // reserved field, the hash name, and the SHA-512 digest of the message.
        var signed = Join(Ascii("SSHSIG"), Field(Ascii("file"), new byte[0], Ascii("sha512"), digest));
        var value = Field(Ascii("rsa-sha2-512"), rsa.SignData(signed, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
        // The armored blob holds the magic, version 1, the public key, the namespace, the reserved
        // field, the hash name, and the signature.
        var blob = Join(Ascii("SSHSIG"), new byte[] { 0, 0, 0, 1 }, Field(key, Ascii("file"), new byte[0], Ascii("sha512"), value));
        return ("ssh-rsa " + Convert.ToBase64String(key) + " release", "-----BEGIN SSH SIGNATURE-----\n" + Convert.ToBase64String(blob) + "\n-----END SSH SIGNATURE-----\n");
    }

    [Fact]
    public void UpdateManifestMustBeSignedByTheTrustedKey()
    {
        using (var release = new RSACryptoServiceProvider(2048))
        using (var other = new RSACryptoServiceProvider(2048))
        {
            const string manifest = "{\"version\":\"0.4.5\"}";
            var (key, signature) = Sign(manifest, release);
            UpdateTrust.VerifyOpenSsh(manifest, signature, key);
            // Changing the version from 0.4.5 to 0.4.9 must break the signature.
            Assert.ThrowsAny<CryptographicException>(() => UpdateTrust.VerifyOpenSsh(manifest.Replace("5", "9"), signature, key));
            Assert.ThrowsAny<CryptographicException>(() => UpdateTrust.VerifyOpenSsh(manifest, Sign(manifest, other).signature, key));
            // The signature is valid, but it is checked against the application's built-in key
            // instead of the test key, so it must be refused.
            Assert.ThrowsAny<CryptographicException>(() => UpdateTrust.VerifyOpenSsh(manifest, signature, UpdateTrust.PublicKey));
        }
    }

    [Fact]
    public void PreviewAnnotationNamesThePageAndSelection()
    {
        // The page index starts at zero, so page 2 is shown as page 3. Only the file name is kept,
        // and the change request is trimmed.
        var paged = PreviewAnnotation.Describe("docs/report.pdf", 2, true, null, "  改标题  ");
        Assert.Contains("《report.pdf》，预览第 3 页。", paged);
        Assert.Contains("修改要求：\n改标题\n", paged);
        Assert.DoesNotContain("选中文字", paged);
        var selected = PreviewAnnotation.Describe("page.html", 0, false, "第一段", "删掉");
        Assert.Contains("《page.html》。\n选中文字：\n第一段", selected);
        Assert.DoesNotContain("预览第", selected);
        // A change request that is only whitespace is refused.
        Assert.Throws<ArgumentException>(() => PreviewAnnotation.Describe("a.pdf", 0, true, null, " "));
        // The one-based page text "5" in a five-page document becomes index 4. Zero, anything past
        // the page count, and anything that is not a number are refused.
        Assert.Equal(4u, PreviewAnnotation.PageIndex("5", 5));
        foreach (var bad in new[] { "0", "6", "x" }) Assert.Throws<ArgumentException>(() => PreviewAnnotation.PageIndex(bad, 5));
    }

    [Fact]
    public void FormulasBecomeReadableText()
    {
        Assert.Equal("允许误差 ≤ 称取量 × 0.001", RichMessage.ReadableMath(@"\text{允许误差} \leq \mathrm{称取量} \times 0.001"));
        Assert.Equal("50% ± 2, x → ∞", RichMessage.ReadableMath(@"50\% \pm 2,\,x \to \infty "));
        // A command with no readable form comes back unchanged.
        Assert.Equal(@"\alpha", RichMessage.ReadableMath(@"\alpha"));
    }

    [Fact]
    public async Task OcrImageReadIsBoundedAndCancellable()
    {
        var big = Path.GetTempFileName();
        try
        {
            // The file is one byte over 20 MiB. The read must refuse it with an IOException.
            using (var f = File.OpenWrite(big)) f.SetLength(20 * 1024 * 1024 + 1);
            await Assert.ThrowsAsync<IOException>(() => LocalOcr.ReadImage(big, CancellationToken.None));
            File.WriteAllBytes(big, new byte[1024]);
            using (var cancel = new CancellationTokenSource())
            {
                // The 1 KB file is within the limit, so only the token that was cancelled in
                // advance can stop the read.
                cancel.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LocalOcr.ReadImage(big, cancel.Token));
            }
        }
        finally { File.Delete(big); }
    }
}
