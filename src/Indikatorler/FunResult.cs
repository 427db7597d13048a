/*
 * Groups five float lists into one result; the constructor creates each list empty, so callers can
 * append at once without null checks.
 */
using System.Collections.Generic;

namespace ideal.Indikatorler
{
    class FunResult
    {
        public FunResult()
        {
            this.NewShort = new List<float>();
            this.NewLong = new List<float>();
            this.ShortBand = new List<float>();
            this.LongBand = new List<float>();
            this.Supt = new List<float>();
        }
        /// <summary>
        /// Public setters let callers replace any list, even with null, after construction.
        /// </summary>
        public List<float> NewShort { get; set; }
        public List<float> NewLong { get; set; }
        public List<float> ShortBand { get; set; }
        public List<float> LongBand { get; set; }
        public List<float> Supt { get; set; }


    }
}
