/*
 * Serializable filter record whose Ad, Kosul, SembollerJson and PeriyotlarJson are all plain
 * strings.
 */
using System;
namespace ideal.Domain
{
    [Serializable]
    public class Filtre
    {
        public string Ad { get; set; }
        public string Kosul { get; set; }
        public string SembollerJson { get; set; }
        public string PeriyotlarJson { get; set; }
    }
}
