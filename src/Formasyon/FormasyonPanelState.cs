using System.Collections.Generic;

namespace ideal.Formasyon
{
    /// <summary>
    /// Formation types that FormasyonKuralMotoru can report, in the order of the panel's buttons.
    /// </summary>
    public enum FormasyonTipi
    {
        TOBO,
        AlternatifTobo,
        Qm,
        Flama,
        SimetrikUcgen,
        FincanKulp,
        Kama,
        IkiliTepeDip,
        Gartley,
        Butterfly,
        Bat,
        Crab,
        DeepCrab,
        Shark,
        Cypher,
        AbCd
    }

    public enum FormasyonYonFiltresi
    {
        Hepsi,
        Boga,
        Ayi
    }

    public enum FormasyonGorunumModu
    {
        Liste,
        HeatMap
    }

    /// <summary>
    /// What FormasyonPanel shows: the scanned cards and the filters applied to them. Empty period
    /// and formation selections mean "all".
    /// </summary>
    public sealed class FormasyonPanelState
    {
        public List<FormasyonKartVeri> TumKartlar { get; set; } = new List<FormasyonKartVeri>();
        public int MinSkor { get; set; }
        public FormasyonGorunumModu GorunumModu { get; set; } = FormasyonGorunumModu.Liste;
        public FormasyonYonFiltresi AktifYon { get; set; } = FormasyonYonFiltresi.Hepsi;
        public List<string> SeciliPeriyotlar { get; set; } = new List<string>();
        public HashSet<FormasyonTipi> SeciliFormasyonlar { get; set; } = new HashSet<FormasyonTipi>();
    }
}
