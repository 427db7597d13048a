/*
 * Refreshes the detail view for the active symbol on a background task: it fetches chart data,
 * preferring a ratio series when the ratio symbol contains an apostrophe, computes formation,
 * trend, pivot and trend-direction results, then queues the label updates onto the UI thread. The
 * shared _refreshCts lets each new call cancel the refresh before it, so stale results are
 * dropped.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Helpers;
using ideal.Models;
using ideal.Services;

namespace ideal.Forms
{
public partial class DetayForm : Form
    {
        /// <summary>
        /// The auto-refresh timer's work: the same refresh as the Güncelle button.
        /// </summary>
        private Task LoadLastBarAsync()
        {
            LoadSonBarBilgileri();
            return Task.CompletedTask;
        }

        private void VeriYenile()
        {
            // Does nothing without an active symbol or a live form handle, because the results
            // must later be posted through BeginInvoke.
            if (string.IsNullOrEmpty(_aktifSembol) || IsDisposed || Disposing || !IsHandleCreated || _isClosing)
                return;

            _isRefreshing = true;

            // Cancelling the previous token makes an older refresh that is still running skip its
            // UI update, both at its second cancellation check and inside the queued delegate.
            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            _refreshCts = new CancellationTokenSource();

            var token = _refreshCts.Token;
            // The symbol is captured here so the fetches use the value current at call time.
            var sembol = _aktifSembol;

            Task.Run(() =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    bool isOranlama = false;
                    GrafikVerileri gv = null;
                    GrafikVerileri c = null;

                    // There are two fetches per symbol. gv uses the period's bar count and feeds
                    // formation, trend and direction, while c uses the pivot bar count and feeds
                    // GetPivot1453 only.
                    int barSayisi = GetBarCountByPeriyot(_periyot);
                    int barSayisiPivot = GetBarCountByPeriyotPivot(_periyot);

                    if (!string.IsNullOrEmpty(_oranSembol) && _oranSembol.Contains("'"))
                    {
                        try
                        {
                            gv = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, _oranSembol, _periyot, barSayisi, tarama: true);
                            c = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, _oranSembol, _periyot, barSayisiPivot, tarama: true);
                            isOranlama = true;
                        }
                        catch
                        {
                            // If the ratio fetch throws, the code falls back to the plain symbol
                            // below.
                            gv = null;
                        }
                    }

                    // The plain series is fetched when the ratio path was skipped, threw, or
                    // returned zero bars; c is replaced along with gv.
                    if (gv == null || gv.BarSayisi == 0)
                    {
                        gv = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, _periyot, barSayisi, tarama: true);
                        c = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, _periyot, barSayisiPivot, tarama: true);
                        isOranlama = false;
                    }

                    dynamic fpivot = gv.GetFormasyon(_sistem);
                    dynamic ftrend = gv.GetFtrend(_sistem);

                    dynamic pivot1453 = c.GetPivot1453(_sistem);
                    dynamic trendYonDetay = gv.GetTrendYon(_sistem);

                    token.ThrowIfCancellationRequested();

                    string baslik = isOranlama ? $"{sembol}/{_oranSembol}" : sembol;
                    float yuzde = _sistem.YuzdeGun(_aktifSembol);
                    float sonFiyat = _sistem.SonFiyat(_aktifSembol);

                    // Shows only the text after the last apostrophe, so "X'ABC" becomes "ABC" and
                    // a symbol without one is shown whole.
                    string sembolGoster = _aktifSembol?.Split('\'')?.LastOrDefault() ?? _aktifSembol;

                    if (_isClosing || IsDisposed || Disposing || !IsHandleCreated)
                        return;

                    try
                    {
                        // BeginInvoke can still throw InvalidOperationException if the handle is
                        // destroyed after the check above, and that case is swallowed.
                        BeginInvoke(new Action(() =>
                        {
                            // This check is repeated on the UI thread because the form may close,
                            // or a newer refresh may cancel this one, before the delegate runs.
                            if (_isClosing || IsDisposed || Disposing || !IsHandleCreated || token.IsCancellationRequested)
                                return;

                            LoadSonBarBilgileri(
                                gv,
                                fpivot,
                                ftrend,
                                pivot1453,
                                trendYonDetay,
                                baslik
                            );

                            _lblSembolPeriyot.Text =
                                sembolGoster + "   "
                                + sonFiyat.ToString() + "  ("
                                + _periyot + ") %"
                                + yuzde.ToString("F2");
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // This runs on every exit path of the background work, including cancellation
                    // and early return, and it may run before the queued UI update does.
                    _isRefreshing = false;
                }
            });
        }
    }
}
