/*
 * xUnit tests for the MIME layer that exercise Smime and SMime side by side and assert that they
 * give equal results. They cover quoted-printable coding, building and encoding nested multipart
 * entities, and parsing folded headers, preambles and nested boundaries. They also cover header
 * deletion, attachments built from files and from bytes, encoded header words and comment
 * trimming. One test reads the native heap through glibc's mallinfo2 to check that parsed entities
 * which are never disposed are freed by their finalizers.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Weltano.Pki;
using Xunit;

namespace Weltano.Pki.Tests
{
    public class MimeTests
    {
        static string Text(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }

        [Fact]
        public void QuotedPrintableEncodesAndDecodesThroughBothClasses()
        {
            // The input needs every special quoted-printable case: multibyte letters, a literal
            // '=', an 80-character run that forces a soft break, a space before CRLF and a tab at
            // the very end.
            string text = "Grüße = " + new string('x', 80) + " \r\nend\t";
            byte[] data = Encoding.UTF8.GetBytes(text);

            byte[] encoded = Smime.QuotedPrintableEncode(data);
            string qp = Encoding.ASCII.GetString(encoded);
            // Each of 'ü' and 'ß' is two UTF-8 bytes, so each becomes two =XX escapes, and '='
            // itself becomes =3D.
            Assert.StartsWith("Gr=C3=BC=C3=9Fe =3D xxx", qp);
            Assert.Contains("=\r\n", qp);
            // Whitespace at the end of a line or of the data is escaped as =20 or =09 so that it
            // is not lost.
            Assert.Contains("=20\r\nend=09", qp);
            foreach (string line in qp.Split("\r\n"))
            {
                // Each encoded line, including the trailing '=' of a soft break, must stay within
                // 76 characters.
                Assert.True(line.Length <= 76, line);
            }
            // The offset and length overload over the whole array must give exactly the same
            // bytes.
            Assert.Equal(encoded, SMime.QuotedPrintableEncode(data, 0, data.Length));

            Assert.Equal(text, Text(Smime.QuotedPrintableDecode(qp)));
            Assert.Equal(data, SMime.QuotedPrintableDecode(encoded));
        }
        [Fact]
        public void ComposesMultipartMessageWithEncodedBodies()
        {
            using (Smime root = new Smime(Smime.MimeTypeMultiPart))
            using (Smime text = new Smime(Smime.MimeTypeBasic))
            using (Smime data = new Smime(Smime.MimeTypeBasic))
            using (Smime inner = new Smime(Smime.MimeTypeBasic))
            using (Smime message = new Smime(Smime.MimeTypeMessage))
            {
                root.AddHeader("Subject", "Report");
                // Index 0 inserts the header first, so From appears before Subject in the output
                // even though it is added later.
                root.AddHeader(0, "From: a@example.com");
                root.AddHeader("Content-Type", "multipart/mixed");
                text.AddHeader("Content-Type", "text/plain", new string[] { "charset=UTF-8" });
                text.AddHeader(1, "Content-Transfer-Encoding", "quoted-printable");
                text.SetBody("Grüße");
                data.AddHeader("Content-Transfer-Encoding: base64");
                // The bytes 0, 1, 2, 250 base64-encode to AAEC+g==, as the expected output below
                // shows.
                data.SetBody(new byte[] { 0, 1, 2, 250 });
                inner.AddHeader(0, "Subject", "Inner", new string[0]);
                // Offset 2 and length 2 take "hi" out of "xxhixx".
                inner.SetBody(Encoding.ASCII.GetBytes("xxhixx"), 2, 2);
                message.AddHeader("Content-Type", "message/rfc822");
                message.AddSubEntity(inner);
                root.AddSubEntity(text);
                root.AddSubEntity(data);
                root.AddSubEntity(message);

                string encoded = Text(root.Encode());
                // Encode added a generated boundary parameter to Content-Type; it is read back
                // here so the expected text can be built around it.
                string boundary = root.GetBoundary();
                Assert.Equal("From: a@example.com\r\nSubject: Report\r\n"
                    + "Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n"
                    + "--" + boundary + "\r\n"
                    + "Content-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n"
                    + "Gr=C3=BC=C3=9Fe\r\n"
                    + "--" + boundary + "\r\n"
                    + "Content-Transfer-Encoding: base64\r\n\r\nAAEC+g==\r\n\r\n"
                    + "--" + boundary + "\r\n"
                    + "Content-Type: message/rfc822\r\n\r\nSubject: Inner\r\n\r\nhi\r\n"
                    + "--" + boundary + "--\r\n", encoded);

                // The new boundary replaces the generated one both in the header parameter and in
                // the delimiter lines.
                root.SetBoundary("fixed");
                Assert.Contains("boundary=\"fixed\"\r\n\r\n--fixed\r\n", Text(root.Encode()));
            }
        }

        [Fact]
        public void ParsesHandWrittenMessage()
        {
            // The source has a folded Subject, a folded Content-Type, a preamble before the first
            // delimiter, a nested multipart with an unquoted boundary and base64 split over two
            // lines.
            string source = "From: a@example.com\r\n"
                + "Subject: a folded\r\n subject\r\n"
                + "Content-Type: multipart/mixed;\r\n boundary=\"outer\"\r\n\r\n"
                + "preamble\r\n--outer\r\n"
                + "Content-Type: text/plain; charset=ISO-8859-1\r\n\r\nhello\r\n"
                + "--outer\r\n"
                + "Content-Type: multipart/alternative; boundary=inner\r\n\r\n"
                + "--inner\r\nContent-Transfer-Encoding: base64\r\n\r\nAAEC\r\n+g==\r\n--inner--\r\n"
                + "\r\n--outer--\r\n";
            using (Smime mime = new Smime(Encoding.ASCII.GetBytes(source)))
            {
                Assert.Equal(Smime.MimeTypeMultiPart, mime.Type);
                // Each folded header counts as one; unfolding joins its continuation with a single
                // space.
                Assert.Equal(3, mime.GetHeaderCount());
                Assert.Equal(new string[] { "From: a@example.com", "Subject: a folded subject",
                    "Content-Type: multipart/mixed; boundary=\"outer\"" }, mime.GetHeaderString());
                string name, value;
                string[] param;
                // Index 2 is the Content-Type header, which is split into name, value and the
                // parameters after ';'.
                mime.GetHeader(2, out name, out value, out param);
                Assert.Equal("Content-Type", name);
                Assert.Equal("multipart/mixed", value);
                Assert.Equal(new string[] { "boundary=\"outer\"" }, param);
                Assert.Equal("outer", mime.GetBoundary());
                // An unmodified parsed entity re-encodes to its source exactly, including the
                // preamble and the folded lines.
                Assert.Equal(source, Text(mime.Encode()));

                Smime[] parts = mime.GetSubEntity();
                // The preamble does not count as a part, so only the two delimited parts are
                // returned.
                Assert.Equal(2, parts.Length);
                Assert.Equal("hello", parts[0].GetBody("ISO-8859-1"));
                Assert.Equal(Smime.MimeTypeMultiPart, parts[1].Type);
                // The base64 body split over two lines decodes to the same four bytes that the
                // composing test encodes.
                Assert.Equal(new byte[] { 0, 1, 2, 250 }, parts[1].GetSubEntity()[0].GetBodyData());

                // Once a header is deleted the output shows unfolded headers, and with two headers
                // left index 2 is out of range.
                mime.DeleteHeader(0);
                Assert.StartsWith("Subject: a folded subject\r\nContent-Type", Text(mime.Encode()));
                PkiException e = Assert.Throws<PkiException>(() => mime.DeleteHeader(2));
                Assert.Equal("WeltanoPKIMsgMimeDeleteHeader Fail", e.Message);
            }
            // Bare LF line endings are accepted as well.
            using (SMime mime = new SMime(Encoding.ASCII.GetBytes("Subject: x\n\nbody")))
            {
                Assert.Equal("body", mime.GetBody());
                // A header line without a colon makes parsing throw.
                Assert.Throws<PkiException>(() => new SMime(Encoding.ASCII.GetBytes("no colon\r\n\r\n")));
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MallInfo2
        {
            /// <summary>
            /// The field order and the nuint width must match glibc's struct mallinfo2, because the
            /// struct is returned by value.
            /// </summary>
            public nuint arena, ordblks, smblks, hblks, hblkhd, usmblks, fsmblks, uordblks, fordblks, keepcost;
        }

        [DllImport("libc")]
        static extern MallInfo2 mallinfo2();

        /// <summary>
        /// Collecting, waiting for finalizers and collecting again lets finalized entities release
        /// their native memory before the heap is read; uordblks plus hblkhd counts bytes in
        /// allocated chunks and in mmapped blocks.
        /// </summary>
        static long NativeBytesInUse()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            MallInfo2 info = mallinfo2();
            return (long)(info.uordblks + info.hblkhd);
        }

        /// <summary>
        /// Keeping this out of line stops the entities it creates from staying reachable through
        /// the test method's frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ParseWithoutDispose(byte[] source)
        {
            // 16 rounds of two classes leave 32 undisposed entities, each holding a 1 MiB body.
            for (int i = 0; i < 16; i++)
            {
                new Smime(source).GetBodyData();
                new SMime(source).GetBody();
            }
        }

        [Fact]
        public void FreesParsedEntitiesThatAreNotDisposed()
        {
            byte[] source = Encoding.ASCII.GetBytes("Subject: big\r\n\r\n" + new string('x', 1 << 20));
            // A first round before the baseline keeps one-time allocations out of the measured
            // difference.
            ParseWithoutDispose(source);
            long before = NativeBytesInUse();
            ParseWithoutDispose(source);
            // 32 entities of a megabyte each would stay if the finalizers did not free them.
            Assert.True(NativeBytesInUse() - before < (8 << 20));
        }

        [Fact]
        public void AttachesFilesAndContent()
        {
            // A GUID in the name keeps parallel or repeated runs from colliding in the temp
            // directory.
            string path = Path.Combine(Path.GetTempPath(), "Bericht-" + Guid.NewGuid() + ".txt");
            File.WriteAllText(path, "line one\r\nline=two");
            try
            {
                // With a null content type and the UTF-8 charset, this text file comes out as
                // text/plain in quoted-printable, so the '=' in its content becomes =3D.
                using (Smime file = Smime.NewAttach(null, "UTF-8", path))
                {
                    string encoded = Text(file.Encode());
                    Assert.Equal("Content-Type: text/plain; charset=UTF-8\r\n"
                        + "Content-Transfer-Encoding: quoted-printable\r\n"
                        + "Content-Disposition: attachment; filename=\"" + Path.GetFileName(path) + "\"\r\n\r\n"
                        + "line one\r\nline=3Dtwo", encoded);
                }
            }
            finally
            {
                // The finally block removes the file even when an assertion above fails.
                File.Delete(path);
            }
            byte[] content = { 9, 0, 1, 2, 255, 9 };
            // Offset 1 and length 4 take 0, 1, 2, 255, which encode to AAEC/w==; the directory is
            // dropped from the filename and the non-ASCII name becomes a B encoded word.
            using (Smime data = Smime.NewAttachByContent(true, null, null, "dir/Übersicht.bin", content, 1, 4))
            {
                string[] headers = data.GetHeaderString();
                Assert.Equal("Content-Type: application/octet-stream", headers[0]);
                Assert.Equal("Content-Transfer-Encoding: base64", headers[1]);
                Assert.Equal("Content-Disposition: attachment; filename=\"=?UTF-8?B?w5xiZXJzaWNodC5iaW4=?=\"", headers[2]);
                Assert.EndsWith("\r\n\r\nAAEC/w==\r\n", Text(data.Encode()));
            }
            // A missing file makes NewAttach throw.
            Assert.Throws<PkiException>(() => Smime.NewAttach(true, null, null, "/no/such/file"));
        }

        [Fact]
        public void EncodesAndDecodesHeaderWords()
        {
            byte[] word = Encoding.UTF8.GetBytes("Grüße an alle");
            // Q encoding writes spaces as underscores and each non-ASCII byte as =XX.
            Assert.Equal("=?UTF-8?Q?Gr=C3=BC=C3=9Fe_an_alle?=", Smime.MimeHeaderExtsEncode("UTF-8", Smime.MimeHeaderExtsEncodeQ, word));
            string b = Smime.MimeHeaderExtsEncode("UTF-8", Smime.MimeHeaderExtsEncodeB, word);
            Assert.Equal("=?UTF-8?B?R3LDvMOfZSBhbiBhbGxl?=", b);

            string charset;
            int encode;
            // Adjacent encoded words are joined without the whitespace between them, so " an"
            // keeps only the space inside the B word; encode still reports Q although the second
            // word is B.
            byte[] decoded = Smime.MimeHeaderExtsDecode("Re: =?UTF-8?Q?Gr=C3=BC=C3=9Fe?= =?UTF-8?B?IGFu?= alle", out charset, out encode);
            Assert.Equal("Re: Grüße an alle", Text(decoded));
            Assert.Equal("UTF-8", charset);
            Assert.Equal(Smime.MimeHeaderExtsEncodeQ, encode);

            // Long text is split into several words of at most 75 characters, whole characters each.
            byte[] longText = Encoding.UTF8.GetBytes(new string('ü', 60));
            byte[] words = SMime.MimeHeaderExtsEncode("UTF-8", SMime.MimeHeaderExtsEncodeB, longText);
            foreach (string w in Encoding.ASCII.GetString(words).Split(' '))
            {
                Assert.True(w.Length <= 75, w);
            }
            // Decoding the space-separated words joins them back into the original 120 bytes.
            Assert.Equal(longText, SMime.MimeHeaderExtsDecode(words, out charset, out encode));
            Assert.Equal(SMime.MimeHeaderExtsEncodeB, encode);
        }

        [Fact]
        public void TrimsHeaderComments()
        {
            // A nested comment is removed as one unit, the trailing comment is dropped and the
            // whitespace left behind collapses to a single space.
            Assert.Equal("John Smith <js@example.com>",
                Smime.TrimHeaderComment("John (the (real) one) Smith <js@example.com> (work)"));
            // Parentheses inside a quoted string are kept, and a backslash-escaped ')' inside a
            // comment does not close it.
            Assert.Equal("\"Smith (J.)\" <js@example.com>",
                Smime.TrimHeaderComment("\"Smith (J.)\" (a \\) b) <js@example.com>"));
            // A comment that is never closed makes TrimHeaderComment throw.
            Assert.Throws<PkiException>(() => Smime.TrimHeaderComment("text (open"));
        }
    }
}
