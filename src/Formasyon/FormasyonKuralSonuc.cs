/*
 * Plain mutable result holder with no logic; every property is publicly settable and nothing
 * validates values.
 */
namespace ideal.Formasyon
{
    public sealed class FormasyonKuralSonuc
    {
        public bool Uygun { get; set; }
        public FormasyonTipi Tip { get; set; }
        public string FormasyonAdi { get; set; }
        public string Yonu { get; set; }
        public int IcGucPuani { get; set; }
    }
}
