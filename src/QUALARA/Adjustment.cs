/*
 * Plain data holders: an area record keyed by an integer ID, an area per grade string, and a
 * GDEntity whose KCDLXS keeps the value exactly as set and rounds it only when read.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace QUALARA
{ 
    public class Adjustment
    {
        /// <summary>
        /// 变更附属表ID
        /// </summary>
        public int ID { get; set; }

        public double bgmj { get; set; }
    }

    public class PDJBModel
    {
        public string PDJB { get; set; }

        public double MJ { get; set; }

    }

    public class GDEntity
    {
        public string GDLX { get; set; }

        public string GDPDJB { get; set; }

        public string GDPDJBMC { get; set; }

        private decimal _kcdlxs;

        [Range(typeof(decimal), "0", "1")]
        [DataType(DataType.Currency)]
        public decimal KCDLXS
        {
            get
            {
                // Reading rounds to four places away from zero, so a stored 0.12345 reads as
                // 0.1235. The Range attribute does not stop the setter from storing a value
                // outside 0 to 1; only a validator checks it.
                return Math.Round(_kcdlxs, 4, MidpointRounding.AwayFromZero);
            }
            set
            {
                _kcdlxs = value;
            }
        }
    }
}
