/*
 * Builds the text of the symbol panel's bar analysis when the panel is in mode 3 and expanded. The
 * symbol and period come from the chart host, with fallbacks. The bar index is chosen as the hover
 * index, then the replay cutoff, then the last bar. A snapshot preview with the formation and
 * trend layers comes from the chart host. The list of text lines is rebuilt and rendered only when
 * the preview reference, the chosen index or the emptiness of the cached line list has changed.
 * That check uses the three `_symbolPanelAnalysisLast*` fields as a cache.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Windows.Forms;

using ideal.Services;
namespace ideal.TradeWorkspace
{
public sealed partial class TradeWorkspaceForm : Form
{
  private void UpdateSymbolPanelAnalysis()
  {
   // Outside mode 3, or when collapsed, the method leaves the host and its lines exactly as they
   // were.
   if(_symbolPanelMode!=3||_symbolPanelCollapsed)
    return;
   if(_symbolPanelAnalysisHost==null||_symbolPanelAnalysisTitleLabel==null||
    _symbolPanelAnalysisLinesPanel==null||_chartHost==null||_grafikServisi==null)
    return;
   // The symbol falls back to the last snapshot's symbol, then to an empty string, which makes the
   // check below return.
   string sym=!string.IsNullOrWhiteSpace(_chartHost.CurrentSymbol)?
    _chartHost.CurrentSymbol:_lastSnapshot!=null?_lastSnapshot.Symbol:string.Empty;
   // The period falls back to the period combo's selected item, then to the literal "G".
   string per=!string.IsNullOrWhiteSpace(_chartHost.CurrentPeriod)?
    _chartHost.CurrentPeriod:_cmbPeriyot!=null&&_cmbPeriyot.SelectedItem!=null?
    _cmbPeriyot.SelectedItem.ToString():"G";
   if(string.IsNullOrWhiteSpace(sym)||string.IsNullOrWhiteSpace(per))
    return;
   int reqBar=GetRequestedBarCount(per,_baseBarCount);
   // This is the last index of the requested range: reqBar 500 gives 499, and a count of 0 or less
   // still gives 0.
   int maxIdx=Math.Max(0,reqBar-1);
   // The replay cutoff is used only in Replay mode and is clamped into [0, maxIdx], so a cutoff of
   // 650 with maxIdx 499 becomes 499.
   int? replayIdx=(_chartPlaybackMode==ChartPlaybackMode.Replay&&_replayCutoffIndex.HasValue)?
    (int?)Math.Max(0,Math.Min(_replayCutoffIndex.Value,maxIdx)):null;
   int? hovIdx=_chartHost.HoverIndex.HasValue?
    (int?)Math.Max(0,Math.Min(_chartHost.HoverIndex.Value,maxIdx)):null;
   // Priority is hover, then replay cutoff, then the newest requested bar.
   int curIdx=hovIdx.HasValue?hovIdx.Value:replayIdx.HasValue?replayIdx.Value:maxIdx;
   WorkspaceIndicatorLayer analysisLayers=WorkspaceIndicatorLayer.Formasyon|
    WorkspaceIndicatorLayer.TrendYon|WorkspaceIndicatorLayer.Ftrend;
   // The bar count is at least curIdx+1 so the chosen bar is inside the preview. With reqBar 0,
   // curIdx is 0 and the count becomes 1.
   var analysisPrev=_chartHost.BuildSnapshotPreview(_sistem,_grafikServisi,
    sym,per,_chartParaBirimi,analysisLayers,
    Math.Max(reqBar,curIdx+1),curIdx,null);
   if(analysisPrev==null||analysisPrev.Grafik==null)
    return;
   // The preview can hold fewer bars than requested, so the index is clamped again. With 300 bars,
   // analysisCnt is 299 and a hover at 450 becomes 299. Without hover or replay, the index follows
   // the preview's last bar.
   int analysisCnt=Math.Max(0,analysisPrev.Grafik.BarSayisi-1);
   if(hovIdx.HasValue) curIdx=Math.Min(curIdx,analysisCnt);
   else if(replayIdx.HasValue) curIdx=Math.Min(curIdx,analysisCnt);
   else curIdx=analysisCnt;
   // Rebuilding happens when the preview object differs by reference, the index changed, no index
   // is stored yet, or the cached line list is empty.
   if(!ReferenceEquals(_symbolPanelAnalysisLastSnapshot,analysisPrev)||
    !_symbolPanelAnalysisLastHoverIndex.HasValue||
    _symbolPanelAnalysisLastHoverIndex.Value!=curIdx||
    _symbolPanelAnalysisLastLines.Count==0)
   {
    // The cache is updated before the result is checked, so the hide paths below also record this
    // preview and index.
    _symbolPanelAnalysisLastSnapshot=analysisPrev;
    _symbolPanelAnalysisLastHoverIndex=curIdx;
    var mode3TrendYonSampleResult=BuildMode3TrendYonSample(analysisPrev,curIdx);
    var hasData=mode3TrendYonSampleResult!=null;
     // With no sample for this bar, the title resets and the whole analysis host is hidden.
     if(!hasData)
     {
      _symbolPanelAnalysisTitleLabel.Text="Analiz: -";
      ClearMode3AnalysisLines();
      _symbolPanelAnalysisHost.Visible=false;
      return;
     }
     // A sample that exists but carries no usable analysis data is treated like a missing sample.
     if(!HasMode3AnalysisData(mode3TrendYonSampleResult))
     {
      _symbolPanelAnalysisTitleLabel.Text = "Analiz: -";
      ClearMode3AnalysisLines();
      _symbolPanelAnalysisHost.Visible = false;
      return;
     }
     _symbolPanelAnalysisHost.Visible=true;
     // The title shows the index after clamping against the preview, not the raw hover or replay
     // value.
     _symbolPanelAnalysisTitleLabel.Text=string.Format(CultureInfo.CurrentCulture,
      "Canlı Bar Analizi: #{0}",curIdx);
     Color analysisDataColor=Color.FromArgb(160,170,180);
     // Every rebuilt list starts with the same five warning lines: blank, title, two text lines
     // and blank. Each line's Key is distinct within the list.
     var newLines=new List<TradeWorkspaceForm.AnalysisTextLine>
     {
      new TradeWorkspaceForm.AnalysisTextLine { Key="warning-space-0",Text=string.Empty,Color=_symbolPanelAnalysisLinesPanel.ForeColor,Bold=false,SpacedBefore=false },
      new TradeWorkspaceForm.AnalysisTextLine { Key="warning-title",Text="! Dikkat:",Color=Color.FromArgb(220,70,70),Bold=true,SpacedBefore=true },
      new TradeWorkspaceForm.AnalysisTextLine { Key="warning-line-1",Text="Fiyatlar Canlı barda değişken oldugu için",Color=Color.FromArgb(120,130,140),Bold=false,SpacedBefore=false },
      new TradeWorkspaceForm.AnalysisTextLine { Key="warning-line-2",Text="analiz değişkenlik gösterir.",Color=Color.FromArgb(120,130,140),Bold=false,SpacedBefore=false },
      new TradeWorkspaceForm.AnalysisTextLine { Key="warning-space-1",Text=string.Empty,Color=_symbolPanelAnalysisLinesPanel.ForeColor,Bold=false,SpacedBefore=false }
     };
     // Each section is appended only when its resolver returns true. A section is a spaced blank
     // line, a title, the "Yorumu:" label, a data line and a colored comment line.
     if(TryResolveMode3TrendYonDirectionCommentary(mode3TrendYonSampleResult,
       out string trendYonData,out string trendYonComment,out Color trendYonColor))
     {
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="trendyon-space",Text=string.Empty,Color=_symbolPanelAnalysisLinesPanel.ForeColor,SpacedBefore=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="trendyon-title",Text="TrendYön Çizgi ve Yön Analiz _________",
       Color=Color.DodgerBlue,Bold=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="trendyon-yorumu",Text="Yorumu:",Color=GetForeColorForTheme()
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="trendyon-data",Text=trendYonData,Color=analysisDataColor
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="trendyon-comment",Text=trendYonComment,Color=trendYonColor,Bold=true,SpacedBefore=false
      });
     }
     // The slope section comes after the TrendYön section, so the on-screen order follows the
     // order of these checks.
     if(TryResolveMode3GriNoktaEgimCommentary(mode3TrendYonSampleResult,
       out string griEgimData,out string griEgimComment,out Color griEgimColor))
     {
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griegim-space",Text=string.Empty,Color=_symbolPanelAnalysisLinesPanel.ForeColor,SpacedBefore=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griegim-title",Text="Gri Nokta Eğim Analiz _________",
       Color=Color.DodgerBlue,Bold=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griegim-yorumu",Text="Yorumu:",Color=GetForeColorForTheme()
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griegim-data",Text=griEgimData,Color=analysisDataColor
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griegim-comment",Text=griEgimComment,Color=griEgimColor,Bold=true
      });
     }
     // The formation section uses the same sample and the same five-line layout.
     if(TryResolveMode3GriNoktaFormasyonCommentary(mode3TrendYonSampleResult,
       out string griFormasyonData,out string griFormasyonComment,out Color griFormasyonColor))
     {
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griform-space",Text=string.Empty,Color=_symbolPanelAnalysisLinesPanel.ForeColor,SpacedBefore=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griform-title",Text="Formasyon Trendi ve Gri Nokta Analiz _________",
       Color=Color.DodgerBlue,Bold=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griform-yorumu",Text="Yorumu:",Color=GetForeColorForTheme()
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griform-data",Text=griFormasyonData,Color=analysisDataColor
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="griform-comment",Text=griFormasyonComment,Color=griFormasyonColor,Bold=true
      });
     }
     // The model section depends only on the sample's Model value, not on the other resolvers.
     if(HasMode3ModelCommentary(mode3TrendYonSampleResult.Model))
     {
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="model-space",Text=string.Empty,Color=_symbolPanelAnalysisLinesPanel.ForeColor,SpacedBefore=true
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="model-title",Text="TrendYön Model Analiz _________",
       Color=Color.DodgerBlue,Bold=true
      });
      // The resolver's out color becomes the color of the model comment line added below. A null
      // Model is shown as "-" in the data line.
      string mdlcYorum = ResolveMode3ModelCommentary(mode3TrendYonSampleResult.Model, out Color mdlcRenk);
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="model-yorumu",Text="Yorumu:",Color=GetForeColorForTheme()
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="model-data",Text=mode3TrendYonSampleResult.Model ?? "-",Color=analysisDataColor
      });
      newLines.Add(new TradeWorkspaceForm.AnalysisTextLine
      {
       Key="model-comment",Text=mdlcYorum,Color=mdlcRenk,Bold=false
      });
     }
     // The finished list is rendered only on this rebuild path. When the cache check fails,
     // nothing is redrawn.
     RenderMode3AnalysisLines(newLines);
   }
  }
}
}
