using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace Bririvan.GatewayMachineService {
    /// <summary>
    /// The feed address, the feed's public signing key and the pin of the code-signing
    /// certificate, shipped as embedded resources (trust/); a release puts its own values there.
    /// </summary>
    sealed class TrustResources {
        internal readonly string Pin = Text("Pin.txt").Trim(), KeyXml = Text("Key.xml");
        internal static string Text(string name) {
            using (var stream = typeof(TrustResources).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Reads the channel's folder of the feed: manifest.xml, its detached RSA SHA-256 signature
    /// manifest.sig, and the package files it names.
    /// </summary>
    sealed class FeedClient {
        readonly string channel, keyXml;
        readonly Uri feed;
        internal FeedClient(MachineIdentity identity, string keyXml) {
            channel = identity.Channel; this.keyXml = keyXml;
            feed = new Uri(new Uri(TrustResources.Text("Feed.txt").Trim()), channel + "/");
        }
        internal Manifest Read() {
            using (var web = new WebClient()) return Verify(web.DownloadData(new Uri(feed, "manifest.xml")), web.DownloadData(new Uri(feed, "manifest.sig")), channel, keyXml);
        }
        internal void Download(Package package, string path) { using (var web = new WebClient()) web.DownloadFile(new Uri(feed, package.File), path); }
        /// <summary>
        /// The signature is checked over the exact bytes before they are parsed; a manifest without a
        /// package means the feed offers nothing.
        /// </summary>
        internal static Manifest Verify(byte[] manifest, byte[] signature, string channel, string keyXml) {
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(keyXml);
                if (!rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("The feed manifest signature is invalid.");
            }
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new MemoryStream(manifest), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) document.Load(reader);
            XmlElement root = document.DocumentElement;
            if (root.Name != "manifest" || Text(root, "channel") != channel) throw new InvalidDataException("The feed manifest is not for the " + channel + " channel.");
            var result = new Manifest { Sequence = long.Parse(Text(root, "sequence"), NumberStyles.None, CultureInfo.InvariantCulture) };
            XmlNodeList packages = root.SelectNodes("package");
            if (packages.Count == 0) return null;
            if (packages.Count != 1) throw new InvalidDataException("The feed manifest offers more than one package.");
            var package = (XmlElement)packages[0];
            result.Package = new Package { Version = Text(package, "version"), File = Text(package, "file"), Size = long.Parse(Text(package, "size"), NumberStyles.None, CultureInfo.InvariantCulture), Hash = Text(package, "sha256") };
            result.Package.Validate();
            return result;
        }
        static string Text(XmlElement parent, string name) {
            XmlNodeList nodes = parent.SelectNodes(name);
            if (nodes.Count != 1) throw new InvalidDataException("The feed manifest needs exactly one " + name + ".");
            return nodes[0].InnerText;
        }
    }
}
