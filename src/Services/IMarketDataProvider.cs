using ideal.Models;

namespace ideal.Services
{
    /// <summary>
    /// A source of chart bars and symbol lists for one market family.
    /// </summary>
    public interface IMarketDataProvider
    {
        bool CanHandle(string market, string sembol);
        GrafikVerileri GetGrafikVerileri(object sistem, string sembol, string periyot, int barCount, bool kompozit, bool tarama);
        GrafikVerileri GetGrafikVerileri(object sistem, string sembol1, string sembol2, string periyot, int barCount, bool tarama);
        string[] GetAllSymbols(string market);
    }
}
