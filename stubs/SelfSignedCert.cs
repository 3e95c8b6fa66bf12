/*
 * Shared by the HTTPS stand-ins in stubs/ (Hugin register, update centre, outside services): a
 * self-signed RSA certificate for the given host names and 127.0.0.1, made with BouncyCastle because
 * Mono has no CertificateRequest. With a .pfx path it is also kept there, with its PEM .crt beside it
 * for `cert-sync --user`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

static class SelfSignedCert
{
    public static X509Certificate2 Make(string subject, IEnumerable<string> hosts, string pfx = null)
    {
        SecureRandom rnd = new SecureRandom();
        RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(rnd, 2048));
        AsymmetricCipherKeyPair keys = gen.GenerateKeyPair();
        X509Name name = new X509Name(subject);
        Org.BouncyCastle.X509.X509V3CertificateGenerator cg = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
        cg.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        cg.SetIssuerDN(name); cg.SetSubjectDN(name);
        cg.SetNotBefore(DateTime.UtcNow.AddDays(-1)); cg.SetNotAfter(DateTime.UtcNow.AddYears(2));
        cg.SetPublicKey(keys.Public);
        List<GeneralName> names = hosts.Select(h => new GeneralName(GeneralName.DnsName, h)).ToList();
        names.Add(new GeneralName(GeneralName.IPAddress, "127.0.0.1"));
        cg.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names.ToArray()));
        cg.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        Org.BouncyCastle.X509.X509Certificate cert = cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, rnd));
        // 3DES and a SHA-1 MAC, which Mono's PKCS#12 reader accepts.
        Pkcs12Store store = new Pkcs12StoreBuilder()
            .SetCertAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .SetKeyAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        store.SetKeyEntry("stand-in", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
        byte[] bytes;
        using (MemoryStream m = new MemoryStream()) { store.Save(m, new char[0], rnd); bytes = m.ToArray(); }
        if (pfx != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfx));
            File.WriteAllBytes(pfx, bytes);
            File.WriteAllText(Path.ChangeExtension(pfx, ".crt"), "-----BEGIN CERTIFICATE-----\n" +
                Convert.ToBase64String(cert.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
        }
        return new X509Certificate2(bytes, "", X509KeyStorageFlags.Exportable);
    }
}
