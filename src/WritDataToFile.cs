using IXVOTEC.MSRP.KJACommon;
using System.Data.OleDb;

namespace IXVOTEC.MSRP.KJADataSampling
{
    class WritDataToFile
    {
        /// <summary>
        /// Has no members, and nothing in the service uses this class.
        /// </summary>
        public WritDataToFile()
        { 
       
        }
    }
}
