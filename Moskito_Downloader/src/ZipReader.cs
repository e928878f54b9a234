using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Moskito_Downloader
{
    class ZipReader
    {
        /// <summary>
        /// Returns the bytes of the first entry whose name exactly matches fileName, case included.
        /// Throws if no entry matches.
        /// </summary>
        public static byte[] ReadFile( string zipFileName, string fileName )
        {
            using ( ZipInputStream zipInput = new ZipInputStream( File.OpenRead( zipFileName ) ) )
            {
                ZipEntry entry;
                while( ( entry = zipInput.GetNextEntry() ) != null )
                {
                    if( entry.Name == fileName )
                    {
                        // Reads to the entry's end, as the size is unknown (-1) in an archive written
                        // with data descriptors; a known size that differs is reported as a
                        // decompression error.
                        MemoryStream targetFile = new MemoryStream();
                        zipInput.CopyTo( targetFile );
                        if( entry.Size >= 0 && targetFile.Length != entry.Size )
                            throw new Exception( "Decompression error." );

                        return targetFile.ToArray();
                    }
                }

                throw new Exception( "File not found in archive." );
            }
        }

        public static string ReadFileAsString( string zipFileName, string fileName )
        {
            byte[] readData = ReadFile( zipFileName, fileName );
            // The bytes are decoded as UTF-8.
            return System.Text.Encoding.UTF8.GetString( readData );
        }
    }
}
