using IXVOTEC.MSRP.KJACommon;
using System.Data.OleDb;

namespace IXVOTEC.MSRP.KJADataSampling
{
    class WritDataToFile
    {
        /// <summary>
        /// Has no members, and the shown code does not use this class.
        /// </summary>
        public WritDataToFile()
        { 
       
        }
    }
}
