/*
 * Verifies an OpenSSH SSHSIG signature over an update manifest using a trusted RSA public key.
 * VerifyOpenSsh decodes the armored signature and walks its length-prefixed fields with the nested
 * Reader. It requires the signer key to equal the trusted key byte for byte and the namespace to
 * be "file". It then rebuilds the blob that ssh-keygen signs from a hash of the message and checks
 * it with the key's exponent and modulus under PKCS#1 v1.5. Every refusal throws
 * CryptographicException; success returns silently.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObmeTia
{
    /// <summary>更新清单的 OpenSSH 签名（ssh-keygen -Y sign -n file，RSA 密钥）校验。没有可信公钥时拒绝一切更新。</summary>
    internal static class UpdateTrust
    {
        /// <summary>发布签名公钥（"ssh-rsa AAAA…"）。源码中未附带发布密钥，因此更新一律被拒绝。</summary>
        internal const string PublicKey = "";
        internal const string Namespace = "file";

        internal static void VerifyOpenSsh(string message, string signature, string publicKey)
        {
            // Only the first two space-separated tokens matter, so a trailing key comment is
            // ignored. An empty key yields one token and is refused.
            var parts = (publicKey ?? "").Trim().Split(' ');
            if (parts.Length < 2 || parts[0] != "ssh-rsa") throw new CryptographicException("没有可信的更新签名公钥，已拒绝更新。");
            byte[] trusted = Convert.FromBase64String(parts[1]);
            // Drops the BEGIN/END armor lines and blank lines, then joins the remaining base64
            // lines.
            var armored = (signature ?? "").Replace("\r", "").Split('\n').Where(line => line.Length > 0 && !line.StartsWith("-----"));
            var blob = new Reader(Convert.FromBase64String(string.Concat(armored)));
            if (Encoding.ASCII.GetString(blob.Raw(6)) != "SSHSIG" || blob.UInt() != 1) throw new CryptographicException("更新签名格式无效。");
            // Fields are read in the fixed SSHSIG order: signer key, namespace, reserved, hash
            // name, then the signature itself.
            byte[] key = blob.Bytes(), space = blob.Bytes(), reserved = blob.Bytes(), hashName = blob.Bytes();
            var signed = new Reader(blob.Bytes());
            if (!key.SequenceEqual(trusted)) throw new CryptographicException("更新签名不是由可信密钥生成。");
            if (Encoding.ASCII.GetString(space) != Namespace) throw new CryptographicException("更新签名用途不符。");
            byte[] digest;
            using (HashAlgorithm hash = Encoding.ASCII.GetString(hashName) == "sha512" ? (HashAlgorithm)SHA512.Create() : Encoding.ASCII.GetString(hashName) == "sha256" ? SHA256.Create() : throw new CryptographicException("不支持的签名摘要。"))
                digest = hash.ComputeHash(Encoding.UTF8.GetBytes(message));
            byte[] data;
            using (var stream = new MemoryStream())
            {
                // The magic is written raw, without a length prefix; the four fields after it are
                // length-prefixed. The message is hashed first and the digest is what the RSA key
                // signed.
                stream.Write(Encoding.ASCII.GetBytes("SSHSIG"), 0, 6);
                foreach (var field in new[] { space, reserved, hashName, digest }) Reader.Write(stream, field);
                data = stream.ToArray();
            }
            string format = Encoding.ASCII.GetString(signed.Bytes());
            byte[] value = signed.Bytes();
            var keyReader = new Reader(trusted);
            // Skips the "ssh-rsa" type string; an RSA key blob stores the exponent before the
            // modulus.
            keyReader.Bytes();
            var parameters = new RSAParameters { Exponent = keyReader.MPInt(), Modulus = keyReader.MPInt() };
            // The RSA hash comes from the signature's own format string, separately from the
            // message digest chosen above.
            HashAlgorithmName algorithm = format == "rsa-sha2-512" ? HashAlgorithmName.SHA512 : format == "rsa-sha2-256" ? HashAlgorithmName.SHA256 : throw new CryptographicException("不支持的签名算法：" + format);
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(parameters);
                if (!rsa.VerifyData(data, value, algorithm, RSASignaturePadding.Pkcs1)) throw new CryptographicException("更新签名校验失败。");
            }
        }

        /// <summary>SSH 线路格式：大端 uint32 长度前缀的字段。</summary>
        internal sealed class Reader
        {
            readonly byte[] data; int position;
            internal Reader(byte[] data) { this.data = data; }
            internal byte[] Raw(int count)
            {
                // Reading past the end throws CryptographicException rather than an index error.
                if (count < 0 || position + count > data.Length) throw new CryptographicException("签名数据不完整。");
                var result = new byte[count]; Array.Copy(data, position, result, 0, count); position += count; return result;
            }
            internal uint UInt() { var b = Raw(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
            /// <summary>
            /// Lengths are big-endian uint32. A length above int.MaxValue throws OverflowException
            /// instead of turning negative.
            /// </summary>
            internal byte[] Bytes() => Raw(checked((int)UInt()));
            /// <summary>
            /// Removes the single zero byte that marks a positive number, so 00 C3 … becomes C3 …;
            /// a lone 00 is kept.
            /// </summary>
            internal byte[] MPInt() { var b = Bytes(); return b.Length > 1 && b[0] == 0 ? b.Skip(1).ToArray() : b; }
            internal static void Write(Stream stream, byte[] field)
            {
                stream.Write(new[] { (byte)(field.Length >> 24), (byte)(field.Length >> 16), (byte)(field.Length >> 8), (byte)field.Length }, 0, 4);
                stream.Write(field, 0, field.Length);
            }
        }
    }
}
