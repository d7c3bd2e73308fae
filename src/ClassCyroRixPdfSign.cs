/*
 * Signs a PDF file in place using a certificate from the current user's personal store and draws a
 * visible signature box. A caller first sets the shared static certificate with GetCertBySernum,
 * may adjust the static position, page, reason and location fields, then calls SignPdf. SignPdf
 * reads the file, passes its bytes through SignDocument and overwrites the file with the result.
 * SignDocument reserves room for the signature, hashes the signed byte ranges with SHA-1 and
 * embeds the CMS blob built by SignMsg.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ClassCyroRixPdfSign
{
    public class ClassCyroRixPdfSign
    {
        /// <summary>
        /// Shared by every call; it stays null until GetCertBySernum finds a match, and SignPdf
        /// returns an error while it is null.
        /// </summary>
        public static X509Certificate2 cert;
        /// <summary>
        /// The box's lower-left corner in PDF units; the box is 100 wide and 50 tall, so the
        /// default spans x 450 to 550.
        /// </summary>
        public static int hPozicija = 450;
        public static int vPozicija = 0;
        public static int strana = 1;
        public static string razlog = ".";
        public static string lokacija = ".";


        public static string GetCertBySernum(string certSernum)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection Certificates = store.Certificates;
            // i keeps the index of the last matching certificate, so with duplicates the later one
            // wins; the match is exact string equality against SerialNumber.
            var i = -1; var j = 0;
            foreach (X509Certificate2 cert1 in Certificates)
            {
                if (cert1.SerialNumber == certSernum)
                {
                    i = j;
                }
                j++;
            }
            store.Close();
            if (i == -1)
            {
                return "Greška, sertifikat sa serijskim brojem " + certSernum + " nije pronađen.";
            }
            cert = Certificates[i];
            return "Uspešno";
        }

        public static string SignPdf(string fileName)
        {
            if (cert == null)
            {
                return "Greska, nije zadat sertifikat";
            }
            var pdfData = File.ReadAllBytes(fileName);
            var signedData = SignDocument(pdfData);
            File.WriteAllBytes(fileName, signedData);
            return "Uspešno";
        }


        static private byte[] SignDocument(byte[] pdfData)
        {
            byte[] bytes;

            using (var st = new MemoryStream())
            {

                var rdr = new PdfReader(pdfData);
                // The final argument is true when signatures already exist, so the new one is
                // appended rather than rewriting the document.
                var stp = PdfStamper.CreateSignature(rdr, st, '\0', null, rdr.AcroFields.GetSignatureNames().Count > 0);

                var sap = stp.SignatureAppearance;
                sap.Reason = razlog;
                sap.Location = lokacija;

                var cp = new X509CertificateParser();
                X509Certificate[] chain = { cp.ReadCertificate(cert.RawData) };

                sap.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);

                sap.SetVisibleSignature(new Rectangle(hPozicija, vPozicija, hPozicija + 100, vPozicija + 50), strana, null);

                var dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Sha1);

                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = cert.Subject;
                if (sap.Reason != null)
                {
                    dic.Reason = sap.Reason;
                }
                if (sap.Location != null)
                {
                    dic.Location = sap.Location;
                }
                sap.CryptoDictionary = dic;

                int csize = 4096 * 2;

                // The placeholder holds csize bytes as hex, so 8192 * 2 + 2 = 16386 characters,
                // where the 2 covers the angle brackets.
                var exc = new System.util.NullValueDictionary<PdfName, int> { { PdfName.Contents, csize * 2 + 2 } };

                sap.PreClose(exc);

                var s = new SHA1CryptoServiceProvider();

                // The range stream covers every byte except the reserved Contents placeholder.
                var sdata = sap.RangeStream;
                int read; var sbuf = new byte[8192];
                while ((read = sdata.Read(sbuf, 0, sbuf.Length)) > 0)
                {
                    s.TransformBlock(sbuf, 0, read, sbuf, 0);
                }
                s.TransformFinalBlock(sbuf, 0, 0);
                // The signature is not detached: the CMS encapsulates the SHA-1 hash itself as its
                // content.
                var pk = SignMsg(s.Hash, cert, false);

                var outc = new byte[csize];

                // A signature longer than 8192 bytes makes Array.Copy throw; a shorter one is
                // zero-padded.
                Array.Copy(pk, 0, outc, 0, pk.Length);

                var dic2 = new PdfDictionary();

                dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));

                sap.Close(dic2);

                stp.Close();
                rdr.Close();

                bytes = st.ToArray();
            }

            return bytes;
        }


        static private byte[] SignMsg(byte[] msg, X509Certificate2 cert, bool detached)
        {
            var contentInfo = new ContentInfo(msg);
            var signedCms = new SignedCms(contentInfo, detached);
            // The OID selects SHA-1, and the root certificate is left out of the embedded chain.
            var cmsSigner = new CmsSigner(cert) { IncludeOption = X509IncludeOption.ExcludeRoot, DigestAlgorithm = new Oid("1.3.14.3.2.26") };

            signedCms.ComputeSignature(cmsSigner, false);

            return signedCms.Encode();
        }

    }
}
