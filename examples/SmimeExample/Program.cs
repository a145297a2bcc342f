/*
 * Composes a multipart message from a quoted-printable text part and a CSV attachment, prints it,
 * signs and verifies it, then encrypts and decrypts it. Both crypto stages reuse the one loaded
 * certificate: the signer uses the key that matches it, and decryption goes through the device.
 * Every native-backed object sits in a using block, so its handle is released even when a later
 * call throws.
 */
using System;
using System.IO;
using System.Text;
using Weltano.Pki;

namespace SmimeExample
{
    /// <summary>
    /// Composes a message with an attachment, signs it with the device WT0001 of the native
    /// stand-in, verifies it, encrypts it to the same certificate and decrypts it again.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // FindDevice returns null instead of throwing when the native call reports no such
            // device; a using block accepts a null resource.
            using (Device device = Device.FindDevice(0, "WT0001", 0))
            using (Certificate cert = new Certificate(File.ReadAllBytes(
                Path.Combine(AppContext.BaseDirectory, "devices", "WT0001.pem"))))
            using (Smime message = new Smime(Smime.MimeTypeMultiPart))
            using (Smime text = new Smime(Smime.MimeTypeBasic))
            using (Smime attachment = Smime.NewAttachByContent("text/csv", "UTF-8", "figures.csv",
                Encoding.UTF8.GetBytes("month,total\r\nMärz,42\r\n")))
            {
                // The subject is turned into a Q encoded word so that the non-ASCII letters can
                // travel in a header.
                message.AddHeader("Subject", Smime.MimeHeaderExtsEncode("UTF-8", Smime.MimeHeaderExtsEncodeQ,
                    Encoding.UTF8.GetBytes("Monatsbericht für März")));
                message.AddHeader("Content-Type", "multipart/mixed");
                text.AddHeader("Content-Type", "text/plain", new string[] { "charset=UTF-8" });
                text.AddHeader("Content-Transfer-Encoding", "quoted-printable");
                text.SetBody("Hallo,\r\nanbei die Zahlen für März.\r\n");
                // Parts keep the order in which they are added, so the text part is index 0 when
                // the decrypted message is read back at the end.
                message.AddSubEntity(text);
                message.AddSubEntity(attachment);
                Console.WriteLine("== Message ==");
                Console.WriteLine(Encoding.UTF8.GetString(message.Encode()));

                using (SignedData signer = new SignedData(true))
                {
                    // A null password opens the signing key without one.
                    signer.SetSignCert(cert, null);
                    using (Smime signed = message.Sign(signer, true))
                    using (Smime received = new Smime(signed.Encode()))
                    {
                        bool detached;
                        byte[] tbs;
                        // Only the out values are used, so the object Verify returns is disposed
                        // at once; the length of tbs is printed as the signed byte count.
                        received.Verify(cert, out detached, out tbs).Dispose();
                        Console.WriteLine("== Signature ==");
                        Console.WriteLine("verified, detached: " + detached + ", signed " + tbs.Length + " bytes");
                    }
                }

                using (EnvelopedData recipients = new EnvelopedData(true))
                {
                    recipients.AddCert(cert);
                    using (Smime encrypted = message.Encrypt(recipients))
                    using (Smime received = new Smime(encrypted.Encode()))
                    {
                        EnvelopedData key;
                        // Decrypt also hands out an EnvelopedData, which is disposed on the next
                        // line because only the clear bytes are needed.
                        byte[] clear = received.Decrypt(device, out key);
                        key.Dispose();
                        // The decrypted bytes are a whole MIME entity, so they are parsed again
                        // before the text part is read.
                        using (Smime opened = new Smime(clear))
                        {
                            Console.WriteLine("== Decrypted ==");
                            Console.WriteLine(opened.GetSubEntity()[0].GetBody());
                        }
                    }
                }
            }
        }
    }
}
