// Stand-in for ComponentOne C1Zip, which no package registry serves. It holds only the members
// IMS_Srv calls and hands the work on to SharpZipLib: a zip whose entries are encrypted with the
// password (classic zip encryption) and named by the file's name.
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace C1.C1Zip
{
    public class C1ZipFile
    {
        private readonly ZipOutputStream zip;

        public C1ZipFile(string fileName)
        {
            zip = new ZipOutputStream(File.Create(fileName));
            Entries = new C1ZipEntryCollection(this);
        }

        public string Password
        {
            get { return zip.Password; }
            set { zip.Password = value; }
        }

        public C1ZipEntryCollection Entries { get; private set; }

        internal void Add(string fileName)
        {
            zip.PutNextEntry(new ZipEntry(Path.GetFileName(fileName)));
            using (FileStream fs = File.OpenRead(fileName))
            {
                fs.CopyTo(zip);
            }
            zip.CloseEntry();
        }

        public void Close()
        {
            zip.Close();
        }
    }

    public class C1ZipEntryCollection
    {
        private readonly C1ZipFile owner;

        internal C1ZipEntryCollection(C1ZipFile owner)
        {
            this.owner = owner;
        }

        public void Add(string fileName)
        {
            owner.Add(fileName);
        }
    }
}
