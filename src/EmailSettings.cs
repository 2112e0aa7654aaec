/*
 * Holds the three email texts that ConfigCommand reads from and saves to the stored configuration
 * XML. Each property is a plain get/set over its backing field with no checks, so values may be
 * null, and SaveEmailSettings then writes an empty element for a null value.
 */
namespace MELDADEX.APP.DB
{
    /// <summary>
    /// this class used for store email setting.
    /// </summary>
    public class EmailSettings
    {
        #region Properties

        private string mSubject;
        public string Subject
        {
            get 
            { 
                return mSubject; 
            }
            set 
            { 
                mSubject = value; 
            }
        }

        private string mMessageBody;
        public string MessageBody
        {
            get 
            { 
                return mMessageBody; 
            }
            set 
            {
                mMessageBody =value; 
            }
        }
 
        private string mSignature;
        public string Signature
        {
            get 
            { 
                return mSignature; 
            }
            set 
            { 
                mSignature = value;
            }
        }
        #endregion

    }
}
