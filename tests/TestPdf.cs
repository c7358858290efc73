// Test input written by hand: small PDFs for the PDF helpers' tests (003 and 004).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuadaNor.Tests
{
    static class TestPdf
    {
        /// <summary>
        /// Writes dir/in.pdf, a PDF of empty pages with the given media boxes; with a user password it is
        /// encrypted with the standard security handler, revision 2 (40-bit RC4), owner password "owner".
        /// </summary>
        public static string Write(string dir, string[] mediaBoxes, string userPassword)
        {
            var objects = new[] {
                "<< /Type /Catalog /Pages 2 0 R >>",
                string.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>", string.Join(" ", mediaBoxes.Select((b, i) => (i + 3) + " 0 R")), mediaBoxes.Length)
            }.Concat(mediaBoxes.Select(b => "<< /Type /Page /Parent 2 0 R /MediaBox [" + b + "] >>")).ToList();
            string trailer = "";
            if (userPassword != null)
            {
                byte[] id = Guid.NewGuid().ToByteArray();
                byte[] o = Rc4(Md5(Pad("owner")).Take(5).ToArray(), Pad(userPassword));
                byte[] key = Md5(Pad(userPassword).Concat(o).Concat(BitConverter.GetBytes(-4)).Concat(id).ToArray()).Take(5).ToArray();
                objects.Add(string.Format("<< /Filter /Standard /V 1 /R 2 /O <{0}> /U <{1}> /P -4 >>", Hex(o), Hex(Rc4(key, Pad("")))));
                trailer = string.Format(" /Encrypt {0} 0 R /ID [<{1}> <{1}>]", objects.Count, Hex(id));
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new StringBuilder();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.AppendFormat("{0:d10} 00000 n \n", pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n{1}", objects.Count + 1, offsets);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R{1} >>\nstartxref\n{2}\n%%EOF\n", objects.Count + 1, trailer, xref);
            string path = Path.Combine(dir, "in.pdf");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        static byte[] Pad(string password)
        {
            byte[] padding = {
                0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
                0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A };
            return Encoding.ASCII.GetBytes(password).Concat(padding).Take(32).ToArray();
        }

        static byte[] Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        static byte[] Rc4(byte[] key, byte[] data)
        {
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            var result = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return result;
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
