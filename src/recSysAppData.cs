/*
 * Serializable record holding a number, text, data string and style; the constructors set only the
 * text, or the text and number, leaving the other properties at their defaults.
 */
using System;
using System.Data.SqlClient;


namespace MELDADEX.APP.DB
{    
    [Serializable()]
    public class recSysAppData : MELDADEX.APP.Common.recObject
    {
        public Byte Number { get; set; }

        public String Text { get; set; }

        public String Data { get; set; }

        public Int32 Style { get; set; }


        public recSysAppData(){}
        public recSysAppData(String text)
        {
            this.Text = text;
        }
        public recSysAppData(String text, Byte number)
        {
            this.Text = text;
            this.Number = number;
        }
    }
}
