/*
 * Brings the symbol side panel's controls in line with form state: the collapsed flag, the numeric
 * panel mode (1, 2 or 3) and the browser fullscreen flag. ApplySymbolPanelState shows or hides the
 * content hosts, recolors the buttons through the theme color getters, resizes the toolbar columns
 * and side-panel rows, and restacks the hosts. Whenever the mode is not 3, it calls
 * ClearSymbolPanelAnalysis, which resets the analysis title and lines, hides the analysis host and
 * drops the cached snapshot and hover index. Every control is null-checked, so the method can run
 * before all of them exist.
 */
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        /// <summary>
        /// A host is shown only when the panel is expanded and the mode matches. For example, with
        /// collapsed false and mode 2, the commentary host is shown and the mode 1 and analysis
        /// hosts are hidden. With collapsed true, every host is hidden whatever the mode.
        /// </summary>
        private void ApplySymbolPanelState()
        {
            if (_symbolPanelContentHost != null)
            {
                _symbolPanelContentHost.Visible = !_symbolPanelCollapsed;
            }

            if (_symbolPanelMode1ContentHost != null)
            {
                _symbolPanelMode1ContentHost.Visible = !_symbolPanelCollapsed && _symbolPanelMode == 1;
            }

            if (_symbolPanelCommentaryHost != null)
            {
                _symbolPanelCommentaryHost.Visible = !_symbolPanelCollapsed && _symbolPanelMode == 2;
            }

            if (_symbolPanelAnalysisHost != null)
            {
                _symbolPanelAnalysisHost.Visible =
                    !_symbolPanelCollapsed &&
                    _symbolPanelMode == 3;
                // The analysis is cleared on every call made outside mode 3, not only when the
                // mode changes away from 3, and the clear also forces the analysis host hidden.
                if (_symbolPanelMode != 3)
                {
                    ClearSymbolPanelAnalysis();
                }
            }
            if (_symbolPanelCommentaryStatusLabel != null)
            {
                // Outside mode 2 the status text is wiped, so the label is empty when the user
                // next returns to commentary.
                if (_symbolPanelMode != 2)
                {
                    _symbolPanelCommentaryStatusLabel.Text = string.Empty;
                }
            }

            if (_symbolPanelToggleButton != null)
            {
                // The glyph points in the direction the next click will move the panel.
                _symbolPanelToggleButton.Text = _symbolPanelCollapsed ? "◁◁" : "▷▷";
                _symbolPanelToggleButton.BackColor = GetPanelColor();
                _symbolPanelToggleButton.ForeColor = GetMutedTextColor();
            }

            if (_symbolPanelMode1Button != null)
            {
                _symbolPanelMode1Button.Visible = !_symbolPanelCollapsed;
                _symbolPanelMode1Button.Enabled = !_symbolPanelCollapsed;
                // The active mode's button gets the tab underline color and the theme foreground.
                // Inactive buttons get the panel color and muted text. The same pattern repeats
                // for modes 2 and 3.
                _symbolPanelMode1Button.BackColor = _symbolPanelMode == 1
                    ? GetMarketTabUnderlineColor()
                    : GetPanelColor();
                _symbolPanelMode1Button.ForeColor = _symbolPanelMode == 1
                    ? GetForeColorForTheme()
                    : GetMutedTextColor();
            }

            if (_symbolPanelMode2Button != null)
            {
                _symbolPanelMode2Button.Visible = !_symbolPanelCollapsed;
                _symbolPanelMode2Button.Enabled = !_symbolPanelCollapsed;
                _symbolPanelMode2Button.BackColor = _symbolPanelMode == 2
                    ? GetMarketTabUnderlineColor()
                    : GetPanelColor();
                _symbolPanelMode2Button.ForeColor = _symbolPanelMode == 2
                    ? GetForeColorForTheme()
                    : GetMutedTextColor();
            }

            if (_symbolPanelMode3Button != null)
            {
                _symbolPanelMode3Button.Visible = !_symbolPanelCollapsed;
                _symbolPanelMode3Button.Enabled = !_symbolPanelCollapsed;
                _symbolPanelMode3Button.BackColor = _symbolPanelMode == 3
                    ? GetMarketTabUnderlineColor()
                    : GetPanelColor();
                _symbolPanelMode3Button.ForeColor = _symbolPanelMode == 3
                    ? GetForeColorForTheme()
                    : GetMutedTextColor();
            }

            if (_symbolPanelFullscreenToggleButton != null)
            {
                _symbolPanelFullscreenToggleButton.Visible = !_symbolPanelCollapsed;
                _symbolPanelFullscreenToggleButton.Enabled = !_symbolPanelCollapsed;
                // The fullscreen glyph swaps on _isBrowserFullscreen, while its visibility follows
                // only the collapsed flag.
                _symbolPanelFullscreenToggleButton.Text = _isBrowserFullscreen ? "🗗" : "⛶";
                _symbolPanelFullscreenToggleButton.BackColor = GetPanelColor();
                _symbolPanelFullscreenToggleButton.ForeColor = GetMutedTextColor();
            }

            if (_symbolPanelCommentaryFullTableButton != null)
            {
                _symbolPanelCommentaryFullTableButton.BackColor = GetButtonBackColor();
                _symbolPanelCommentaryFullTableButton.ForeColor = GetMutedTextColor();
            }

            if (_symbolPanelCommentaryStatusLabel != null)
            {
                _symbolPanelCommentaryStatusLabel.BackColor = Color.Transparent;
                _symbolPanelCommentaryStatusLabel.ForeColor = GetMutedTextColor();
            }

            if (_symbolPanelToolbar != null)
            {
                if (_symbolPanelCollapsed)
                {
                    // When collapsed, column 0 is fixed at the toggle width plus 8, which gives 50
                    // when the button is missing and 42 is used. Column 1 takes the rest, and the
                    // toggle sits in column 0.
                    _symbolPanelToolbar.ColumnStyles[0].SizeType = SizeType.Absolute;
                    _symbolPanelToolbar.ColumnStyles[0].Width = (_symbolPanelToggleButton?.Width ?? 42) + 8f;
                    _symbolPanelToolbar.ColumnStyles[1].SizeType = SizeType.Percent;
                    _symbolPanelToolbar.ColumnStyles[1].Width = 100f;

                    if (_symbolPanelToggleButton != null)
                    {
                        _symbolPanelToolbar.SetCellPosition(
                            _symbolPanelToggleButton,
                            new TableLayoutPanelCellPosition(0, 0));
                    }
                }
                else
                {
                    // When expanded, the layout is reversed: column 0 fills the width, column 1 is
                    // fixed at 60, and the toggle moves into column 1.
                    _symbolPanelToolbar.ColumnStyles[0].SizeType = SizeType.Percent;
                    _symbolPanelToolbar.ColumnStyles[0].Width = 100f;
                    _symbolPanelToolbar.ColumnStyles[1].SizeType = SizeType.Absolute;
                    _symbolPanelToolbar.ColumnStyles[1].Width = 60f;

                    if (_symbolPanelToggleButton != null)
                    {
                        _symbolPanelToolbar.SetCellPosition(
                            _symbolPanelToggleButton,
                            new TableLayoutPanelCellPosition(1, 0));
                    }
                }
            }

            // This applies only when the content host sits in a TableLayoutPanel with at least two
            // rows. Row 0 gets height 34, and row 1 becomes 0 absolute when collapsed or 100
            // percent when expanded.
            if (_symbolPanelContentHost != null &&
                _symbolPanelContentHost.Parent is TableLayoutPanel sidePanelLayout &&
                sidePanelLayout.RowStyles.Count >= 2)
            {
                sidePanelLayout.RowStyles[0].Height = 34f;
                sidePanelLayout.RowStyles[1].SizeType = _symbolPanelCollapsed
                    ? SizeType.Absolute
                    : SizeType.Percent;
                sidePanelLayout.RowStyles[1].Height = _symbolPanelCollapsed ? 0f : 100f;
            }

            // The mode 1 host is raised first. The commentary or analysis host is then raised
            // above it when its mode is active, so the active host ends on top.
            if (_symbolPanelMode1ContentHost != null)
            {
                _symbolPanelMode1ContentHost.BringToFront();
            }
            if (_symbolPanelCommentaryHost != null && _symbolPanelMode == 2)
            {
                _symbolPanelCommentaryHost.BringToFront();
            }
            if (_symbolPanelAnalysisHost != null && _symbolPanelMode == 3)
            {
                _symbolPanelAnalysisHost.BringToFront();
            }
        }

        /// <summary>
        /// Puts the analysis view back to its empty state: a placeholder title, no lines, a hidden
        /// host and no cached snapshot or hover index.
        /// </summary>
        private void ClearSymbolPanelAnalysis()
        {
            if (_symbolPanelAnalysisTitleLabel != null)
            {
                _symbolPanelAnalysisTitleLabel.Text = "Analiz: -";
            }
            ClearMode3AnalysisLines();
            if (_symbolPanelAnalysisHost != null)
            {
                // The host is hidden even when mode 3 is active, so callers in that mode must show
                // it again themselves.
                _symbolPanelAnalysisHost.Visible = false;
            }
            _symbolPanelAnalysisLastSnapshot = null;
            _symbolPanelAnalysisLastHoverIndex = null;
        }
    }
}
