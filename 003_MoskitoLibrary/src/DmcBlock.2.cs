using System.Xml.XPath;
using Nucleus_Library;
using VtxUtils;
using CommLib;

namespace Moskito_Library
{
    /// <summary>
    /// Block identifiers used for Dmc downloads.
    /// </summary>
    public enum DmcBlock
    {
        BLOCK_0,
        BLOCK_1,
        BLOCK_2,
        BLOCK_3,
        BLOCK_4,
        BLOCK_5,
        BLOCK_6,
    };


}
