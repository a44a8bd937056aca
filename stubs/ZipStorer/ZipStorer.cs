/*
 * Stand-in for the outside ZipStorer class that PDFSign's Export, Import and GetProfilesFromPfx use:
 * only the members they call, handing the zip work on to SharpZipLib (which keeps per-entry comments).
 */
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace System.IO.Compression
{
    /// <summary>
    /// The access argument is ignored in this stub, which always opens the archive for reading
    /// only; ZipStorer opens the file with the access given.
    /// </summary>
    public class ZipStorer : IDisposable
    {
        public enum Compression : ushort { Store = 0, Deflate = 8 }

        public class ZipFileEntry
        {
            public string FilenameInZip;
            public string Comment;
            internal ZipEntry Entry;
        }

        private ICSharpCode.SharpZipLib.Zip.ZipFile reader;
        private ZipOutputStream writer;

        public static ZipStorer Open(string filename, FileAccess access)
        {
            ZipStorer zip = new ZipStorer();
            zip.reader = new ICSharpCode.SharpZipLib.Zip.ZipFile(filename);
            return zip;
        }

        public static ZipStorer Create(string filename, string comment)
        {
            ZipStorer zip = new ZipStorer();
            zip.writer = new ZipOutputStream(File.Create(filename));
            zip.writer.SetComment(comment);
            return zip;
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> result = new List<ZipFileEntry>();
            foreach (ZipEntry entry in reader)
                result.Add(new ZipFileEntry { FilenameInZip = entry.Name, Comment = entry.Comment ?? "", Entry = entry });
            return result;
        }

        public bool ExtractFile(ZipFileEntry entry, Stream stream)
        {
            using (Stream input = reader.GetInputStream(entry.Entry))
                input.CopyTo(stream);
            // This stub always reports success, while ZipStorer returns false for an entry whose
            // compression method it cannot extract.
            return true;
        }

        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            using (FileStream output = File.Create(filename))
                return ExtractFile(entry, output);
        }

        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            ZipEntry entry = new ZipEntry(filenameInZip);
            entry.CompressionMethod = (CompressionMethod)method;
            entry.Comment = comment;
            entry.DateTime = File.GetLastWriteTime(pathname);
            writer.PutNextEntry(entry);
            using (FileStream input = File.OpenRead(pathname))
                input.CopyTo(writer);
            writer.CloseEntry();
        }

        public void Dispose()
        {
            if (reader != null)
                reader.Close();
            if (writer != null)
                writer.Close();
        }
    }
}
