/*
 * These xUnit tests exercise S/MIME round trips: a plain-text letter is signed or encrypted into a
 * new message, encoded to bytes, parsed back from those bytes, and then checked by header, by the
 * IsSign and IsEncrypt probes, and by verification or decryption. Certificates come from PEM files
 * in a devices folder under the test output directory, and decryption goes through a Device
 * returned by FindDevice. Each test creates and disposes its own objects, so nothing is shared
 * between tests. The last test checks that altered messages, the wrong certificate, wrong or
 * missing PINs and a non-recipient key each raise PkiException.
 */
using System;
using System.IO;
using System.Text;
using Weltano.Pki;
using Xunit;

namespace Weltano.Pki.Tests
{
    public class SmimeTests
    {
        // Devices of the stand-in, copied beside the tests: WT0001 has no PIN, WT0002 has PIN 123456.
        static Certificate DeviceCert(string sn)
        {
            return new Certificate(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "devices", sn + ".pem")));
        }

        /// <summary>
        /// A PIN that SetSignCert rejects makes it throw PkiException, so a bad PIN surfaces here
        /// and not later at signing time.
        /// </summary>
        static SignedData Signer(Certificate cert, string pwd)
        {
            SignedData signedData = new SignedData(true);
            signedData.SetSignCert(cert, pwd);
            return signedData;
        }

        /// <summary>
        /// The body has non-ASCII characters and a quoted-printable transfer encoding, so the round
        /// trips also cover charset and transfer encoding. Its Encode output is the reference that
        /// verification and decryption must return.
        /// </summary>
        static Smime Letter()
        {
            Smime mime = new Smime(Smime.MimeTypeBasic);
            mime.AddHeader("Content-Type", "text/plain", new string[] { "charset=UTF-8" });
            mime.AddHeader("Content-Transfer-Encoding", "quoted-printable");
            mime.SetBody("Grüße, signed and sealed.");
            return mime;
        }

        [Fact]
        public void SignsAndVerifiesDetachedAndOpaque()
        {
            using (Certificate cert = DeviceCert("WT0002"))
            using (SignedData signer = Signer(cert, "123456"))
            using (Smime letter = Letter())
            {
                // These bytes from before signing are what every verification route must give back
                // as the signed content, in both the detached and the opaque form.
                byte[] signedBytes = letter.Encode();
                // true gives multipart/signed with a separate signature part, and false gives
                // application/pkcs7-mime with the content embedded, as the header assertion below
                // checks.
                foreach (bool detached in new bool[] { true, false })
                {
                    // Re-parsing the encoded bytes makes the checks run on a message read from its
                    // wire form rather than on the object that Sign returned.
                    using (Smime signed = letter.Sign(signer, detached))
                    using (Smime received = new Smime(signed.Encode()))
                    {
                        string contentType = received.GetHeaderString()[0];
                        Assert.StartsWith(detached ? "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\""
                            : "Content-Type: application/pkcs7-mime; smime-type=signed-data", contentType);
                        bool isDetached;
                        Assert.True(received.IsSign(out isDetached));
                        Assert.Equal(detached, isDetached);
                        Assert.False(received.IsEncrypt());

                        byte[] tbs;
                        // This verifies against an explicit certificate. The SignedData it returns
                        // can verify the message again, and that second check must return the same
                        // bytes.
                        using (SignedData result = received.Verify(cert, out isDetached, out tbs))
                        {
                            Assert.Equal(detached, isDetached);
                            Assert.Equal(signedBytes, tbs);
                            Assert.Equal(signedBytes, received.Verify(result));
                        }
                        // Without a certificate, the signer must be taken from the message itself.
                        using (SignedData result = received.Verify(out isDetached, out tbs))
                        {
                            Assert.Equal(signedBytes, tbs);
                        }
                        Assert.Equal(signedBytes, received.Verify(signer, out isDetached));
                    }
                }
            }
        }

        [Fact]
        public void EncryptsAndDecryptsWithDevice()
        {
            // The certificate and the device share a serial, so the device holds the key for the
            // recipient added below.
            using (Certificate cert = DeviceCert("WT0001"))
            using (EnvelopedData recipients = new EnvelopedData(true))
            using (Smime letter = Letter())
            using (Device device = Device.FindDevice(0, "WT0001", 0))
            {
                recipients.AddCert(cert);
                using (Smime encrypted = letter.Encrypt(recipients))
                using (Smime received = new Smime(encrypted.Encode()))
                {
                    Assert.StartsWith("Content-Type: application/pkcs7-mime; smime-type=enveloped-data", received.GetHeaderString()[0]);
                    Assert.True(received.IsEncrypt());
                    bool detached;
                    Assert.False(received.IsSign(out detached));

                    EnvelopedData key;
                    // The EnvelopedData that comes out can decrypt the same message again without
                    // the device, as the check inside the using block shows.
                    byte[] clear = received.Decrypt(device, out key);
                    using (key)
                    {
                        Assert.Equal(letter.Encode(), clear);
                        using (Smime opened = new Smime(clear))
                        {
                            Assert.Equal("Grüße, signed and sealed.", opened.GetBody());
                        }
                        Assert.Equal(clear, received.Decrypt(key));
                    }
                    // Decrypting by certificate and decrypting with no argument must give the same
                    // clear bytes. Their outputs sit outside any using block, so they are disposed
                    // by hand.
                    EnvelopedData byCert, byAny;
                    Assert.Equal(clear, received.Decrypt(cert, out byCert));
                    Assert.Equal(clear, received.Decrypt(out byAny));
                    byCert.Dispose();
                    byAny.Dispose();
                }
            }
            // An unknown serial makes FindDevice return null rather than throw.
            Assert.Null(Device.FindDevice(0, "NOSUCHDEVICE", 0));
        }

        /// <summary>
        /// This repeats the flow with the SMime class. The parsed signed message is then encrypted,
        /// so decryption must give back that signed message's encoding and not the plain letter.
        /// </summary>
        [Fact]
        public void SMimeSignsVerifiesEncryptsAndDecrypts()
        {
            using (Certificate cert = DeviceCert("WT0001"))
            using (SignedData signer = Signer(cert, null))
            using (EnvelopedData recipients = new EnvelopedData(true))
            using (SMime letter = new SMime(Smime.MimeTypeBasic))
            {
                letter.AddHeader("Content-Type: text/plain");
                letter.SetBody("plain words");
                recipients.AddCert(cert);
                using (SMime signed = letter.Sign(signer, true))
                using (SMime received = new SMime(signed.Encode()))
                using (SMime encrypted = received.Encrypt(recipients))
                {
                    bool detached;
                    byte[] tbs;
                    received.Verify(cert, out detached, out tbs).Dispose();
                    Assert.True(detached);
                    Assert.Equal(letter.Encode(), tbs);

                    Assert.True(encrypted.IsEncrypt());
                    EnvelopedData key;
                    using (Device device = Device.FindDevice(0, "", 0))
                    {
                        Assert.Equal(received.Encode(), encrypted.Decrypt(device, out key));
                    }
                    // key is assigned inside the device's using block but is disposed only after
                    // the device.
                    key.Dispose();
                }
            }
        }

        [Fact]
        public void RejectsChangedMessagesWrongSignersPinsAndKeys()
        {
            using (Certificate cert1 = DeviceCert("WT0001"))
            using (Certificate cert2 = DeviceCert("WT0002"))
            using (SignedData signer = Signer(cert1, null))
            using (Smime letter = Letter())
            {
                bool detached;
                byte[] tbs;
                foreach (bool detach in new bool[] { true, false })
                {
                    // The encoded message is handled as an ASCII string so that it can be altered
                    // with string operations.
                    string signed = Encoding.ASCII.GetString(letter.Sign(signer, detach).Encode());
                    // In the detached form the readable body text is changed and the signature is
                    // kept. In the opaque form, one character 40 places from the end is replaced
                    // by "A", or by "B" if it already was "A", so the string always differs, as
                    // the next assertion confirms.
                    string changed = detach ? signed.Replace("signed and sealed", "signed and changed")
                        : signed.Remove(signed.Length - 40, 1).Insert(signed.Length - 40, signed[signed.Length - 40] == 'A' ? "B" : "A");
                    Assert.NotEqual(signed, changed);
                    using (Smime received = new Smime(Encoding.ASCII.GetBytes(changed)))
                    {
                        // Verifying with no certificate must detect the alteration.
                        Assert.Throws<PkiException>(() => received.Verify(out detached, out tbs));
                    }
                    using (Smime received = new Smime(Encoding.ASCII.GetBytes(signed)))
                    {
                        // The unaltered message was signed with cert1, so verifying it against
                        // cert2 must fail.
                        Assert.Throws<PkiException>(() => received.Verify(cert2, out detached, out tbs));
                    }
                }

                // A PIN that does not match makes SetSignCert fail, and the exception message is
                // checked exactly.
                PkiException e = Assert.Throws<PkiException>(() => Signer(cert2, "654321"));
                Assert.Equal("WeltanoPKIMsgSignedDataSetSignCert Fail", e.Message);
                Assert.Throws<PkiException>(() => Signer(cert2, null));

                using (EnvelopedData recipients = new EnvelopedData(true))
                {
                    // The message is encrypted only to cert2, so both the WT0001 device and the
                    // no-argument Decrypt find no matching key and throw.
                    recipients.AddCert(cert2);
                    using (Smime encrypted = letter.Encrypt(recipients))
                    using (Device device = Device.FindDevice(0, "WT0001", 0))
                    {
                        EnvelopedData key;
                        Assert.Throws<PkiException>(() => encrypted.Decrypt(device, out key));
                        Assert.Throws<PkiException>(() => encrypted.Decrypt(out key));
                    }
                }
            }
        }
    }
}
