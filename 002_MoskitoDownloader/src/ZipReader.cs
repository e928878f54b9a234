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
                        // Uses the size recorded in the entry header; the length is cast to int
                        // below, so entries are expected to stay under 2 GB.
                        byte[] targetFile = new byte[entry.Size];

                        // A single Read call must return the whole entry; a short read is reported
                        // as a decompression error.
                        int readCount = zipInput.Read( targetFile, 0, (int)entry.Size );
                        if( readCount != entry.Size )
                            throw new Exception( "Decompression error." );

                        return targetFile;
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
