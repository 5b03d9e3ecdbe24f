/*
 * Estimates the per-label print cost for one template. Coverage is measured once when the window
 * is built. After that, every input change ends in Recalculate, which writes the visible fields
 * back to AppSettings, saves them and rebuilds the result lines. The two inkjet brands share one
 * set of C/M/Y/K price, yield and consumption boxes, so a brand switch must save the outgoing
 * brand's boxes before loading the incoming one. The third brand instead gets a grid of
 * per-consumable price boxes built from its model definition. The _ready and _initialisingCurrency
 * flags mute handlers while code fills controls, so each batch of programmatic edits ends in one
 * recalculation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

public partial class CostEstimateWindow
{
   /// <summary>
   /// Order matters only for display; LoadBrand and SaveBrand match these strings literally, and
   /// any unknown saved brand falls back to the first one.
   /// </summary>
   internal static readonly string[] Brands = ["Epson", "Afinia", "OKI"];

   const string CustomProfile = "Custom";
   const string DisclaimerEpson =
      "Profiles recalibrated 14–17 August 2026 against Epson Cloud PORT jobs — 15 jobs per model, every machine and material anchored, nothing inherited. " +
      "Driver settings and dot gain still move usage by a few percent; maintenance ink is not attributable per label, and white and spot passes are not included. " +
      "Shaped dies are measured over the printed rectangle. Cartridge volumes ship with the profile; prices are yours to enter.";
   const string DisclaimerAfinia =
      "Estimate, not a meter. L502 (HP engine): final calibration on Velretia's own machine — five real jobs per media, measured on the printer's own ink counters — " +
      "so pick the media you actually print on, since the channels differ by several times between them. L901 Plus (Memjet VersaPass): a different engine and ink, so none of the L502 figures carry across — these come from Afinia's formula (12.8 mL/m² with a media modifier, 250 mL cartridges) and are an engineering estimate " +
      "rather than a measured calibration; a five-job calibration on the machine would firm them up. " +
      "Driver settings and dot gain move usage a few percent either way; maintenance ink is not attributable per label, and white/spot passes are not included. Shaped dies are measured over the printed rectangle.";
   const string DisclaimerOki =
      "Estimate, not a meter: based on OKI's rated consumable yields — actual usage varies with density settings and job mix. " +
      "White is costed at the declared underprint coverage; drums, fuser, belt and waste box are included by rated life. Shaped dies are measured over the printed rectangle.";

   readonly LabelTemplate _template;
   readonly CostEstimator.CoverageSampler? _sampler;
   string _brand = "Epson";
   bool _ready;
   /// <summary>
   /// Set while a profile writes its figures into the boxes, so Ink_Changed does not treat those
   /// writes as user edits and flip the profile back to Custom.
   /// </summary>
   bool _applyingProfile;
   /// <summary>
   /// Consumable id to its price box for the current model; rebuilt by BuildOkiGrid and read by
   /// SaveBrand and the Compute price callback.
   /// </summary>
   readonly Dictionary<string, TextBox> _okiBoxes = new();
   bool _initialisingCurrency;
   /// <summary>
   /// A gamma of exactly 1.0 means no gamma is active, and the plain Split is used; only a profile
   /// selection moves these away from 1.0.
   /// </summary>
   double _afiniaGamma = 1.0;
   double _epsonGamma = 1.0;

   // Display symbol for the active currency: roll price entry, labels and totals.
   string _sym = "R";

   /// <summary>
   /// Set once the per-label media cost on the template has really changed, so the caller can tell
   /// the template was edited.
   /// </summary>
   public bool MediaCostChanged { get; private set; }

   // (code, symbol) — the subset worth listing.
   static readonly (string Code, string Symbol)[] Currencies =
   [
      ("ZAR", "R"), ("NAD", "N$"), ("BWP", "P"), ("ZMW", "K"), ("MZN", "MT"), ("LSL", "L"), ("SZL", "E"), ("MWK", "MK"),
      ("USD", "$"), ("EUR", "€"), ("GBP", "£")
   ];

   /// <summary>
   /// Coverage is measured before InitializeComponent and before any handler can run; a null
   /// sampler is kept and shown later as "could not be measured".
   /// </summary>
   public CostEstimateWindow(LabelTemplate template, MergeContext ctx)
   {
      _template = template;
      _sampler = CostEstimator.Measure(template, ctx);
      InitializeComponent();

      LabelLine.Text = $"{(string.IsNullOrWhiteSpace(template.Name) ? "Untitled label" : template.Name)} — {template.Media.WidthMm:0.#} × {template.Media.HeightMm:0.#} mm";
      var s = AppSettings.Current;
      // Runs before any channel is loaded into the boxes, so migrated figures show up on first
      // open.
      MigrateLegacyFlatFields(s);
      foreach (var c in Currencies)
         CurrencyCombo.Items.Add(c.Code);
      CurrencyCombo.Items.Add(CustomProfile);
      var match = Array.FindIndex(Currencies,
         c => c.Code.Equals(s.CurrencyCode, StringComparison.OrdinalIgnoreCase));
      // Setting the selection here fires Currency_Changed; the flag stops that handler from
      // overwriting and re-saving the stored code and symbol during setup.
      _initialisingCurrency = true;
      if (match >= 0)
         CurrencyCombo.SelectedIndex = match;
      else // a saved symbol that isn't in the list stays selectable as Custom
      {
         CurrencyCombo.SelectedItem = CustomProfile;
         CurrencyCustomBox.Text = s.CurrencySymbol;
         CurrencyCustomBox.Visibility = Visibility.Visible;
      }
      _initialisingCurrency = false;
      _sym = s.CurrencySymbol;
      ApplyCurrencyLabels();

      // The profile list is filled for the default brand first and refilled by LoadBrand once the
      // saved brand is known.
      foreach (var b in Brands) BrandCombo.Items.Add(b);
      FillProfileCombo(_brand);
      foreach (var m in OkiCostModel.Models) OkiModelCombo.Items.Add(m.Name);

      // Filled while _ready is still false, so Inputs_Changed ignores it; a zero cost shows as
      // blank rather than "0".
      MediaPerLabelBox.Text = template.Media.CostPerLabelRand > 0 ? template.Media.CostPerLabelRand.ToString("0.####", CultureInfo.InvariantCulture) : "";
      _brand = Brands.Contains(s.EstimatorBrand) ? s.EstimatorBrand : "Epson";
      BrandCombo.SelectedItem = _brand;
      LoadBrand(_brand);
      // Only now may handlers run; the single Recalculate that follows fills every result line
      // once.
      _ready = true;
      Recalculate();
   }

   /// <summary>
   /// Both inkjet brands use the same text boxes, so SaveBrand must run with the outgoing _brand
   /// before _brand is reassigned. Otherwise one brand's figures would be saved into the other's
   /// settings.
   /// </summary>
   void Brand_Changed(object sender, SelectionChangedEventArgs e)
   {
      if (!_ready) return;
      _ready = false;
      SaveBrand(_brand);
      _brand = BrandCombo.SelectedItem as string ?? "Epson";
      LoadBrand(_brand);
      _ready = true;
      Recalculate();
   }

   /// <summary>
   /// Changing ProfileCombo.SelectedItem here fires Profile_Changed, but every caller holds _ready
   /// false, so the saved per-channel numbers stay as loaded instead of being overwritten by
   /// profile defaults.
   /// </summary>
   void LoadBrand(string brand)
   {
      var s = AppSettings.Current;
      var oki = brand == "OKI";
      DisclaimerText.Text = brand == "Epson" ? DisclaimerEpson : brand == "Afinia" ? DisclaimerAfinia : DisclaimerOki;
      InkPanel.Visibility = oki ? Visibility.Collapsed : Visibility.Visible;
      OkiPanel.Visibility = oki ? Visibility.Visible : Visibility.Collapsed;
      ProfileCombo.Visibility = brand is "Epson" or "Afinia" ? Visibility.Visible : Visibility.Collapsed;
      FillProfileCombo(brand);
      if (brand == "Epson")
      {
         LoadChannel(s.InkC, CPrice, CYield, CCons);
         LoadChannel(s.InkM, MPrice, MYield, MCons);
         LoadChannel(s.InkY, YPrice, YYield, YCons);
         LoadChannel(s.InkK, KPrice, KYield, KCons);
         GcrBox.Text = s.GcrFactor.ToString("0.##", CultureInfo.InvariantCulture);
         // A saved profile name that is still known shows that row, with its gamma, since the
         // muted Profile_Changed does not set it; anything else shows Custom, at gamma 1.
         ProfileCombo.SelectedItem = InkProfiles.All.Any(p => p.Name == s.InkProfile)
            ? s.InkProfile : CustomProfile;
         _epsonGamma = InkProfiles.All.FirstOrDefault(p => p.Name == s.InkProfile)?.Gamma ?? 1;
      }
      else if (brand == "Afinia")
      {
         LoadChannel(s.AfiniaC, CPrice, CYield, CCons);
         LoadChannel(s.AfiniaM, MPrice, MYield, MCons);
         LoadChannel(s.AfiniaY, YPrice, YYield, YCons);
         LoadChannel(s.AfiniaK, KPrice, KYield, KCons);
         // A press with no figures yet starts from a calibrated L502 profile.
         if (new[] { CCons, MCons, YCons, KCons }.All(b => string.IsNullOrWhiteSpace(b.Text)))
         {
            var d = AfiniaProfiles.L502[1];
            CCons.Text = d.CMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
            MCons.Text = d.MMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
            YCons.Text = d.YMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
            KCons.Text = d.KMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
            _afiniaGamma = d.Gamma;
            s.AfiniaGcr = d.Gcr;
         }
         GcrBox.Text = s.AfiniaGcr.ToString("0.##", CultureInfo.InvariantCulture);
      }
      else
      {
         var m = CurrentOkiModel(s.OkiModel);
         OkiModelCombo.SelectedItem = m.Name;
         BuildOkiGrid(m);
         WhiteCoverBox.Text = s.OkiWhiteCoverPct > 0 ? s.OkiWhiteCoverPct.ToString("0.#", CultureInfo.InvariantCulture) : "";
         GapHBox.Text = s.OkiGapHMm.ToString("0.#", CultureInfo.InvariantCulture);
         GapVBox.Text = s.OkiGapVMm.ToString("0.#", CultureInfo.InvariantCulture);
      }
   }

   /// <summary>
   /// Reads the visible boxes into the settings for the given brand; it is called on every
   /// Recalculate, so the settings always follow what is on screen.
   /// </summary>
   void SaveBrand(string brand)
   {
      var s = AppSettings.Current;
      if (brand == "Epson")
      {
         SaveChannel(s.InkC, CPrice, CYield, CCons); SaveChannel(s.InkM, MPrice, MYield, MCons);
         SaveChannel(s.InkY, YPrice, YYield, YCons); SaveChannel(s.InkK, KPrice, KYield, KCons);
         var g = Num(GcrBox);
         // A GCR outside (0, 1] is not stored and the previous value stays; RecalculateInkMl uses
         // 0.9 for the same out-of-range input.
         if (g > 0 && g <= 1) s.GcrFactor = g;
         // The profile name is a label, not a setting the user tunes — persisted only so it
         // survives a reopen; the per-channel numbers are always what's read.
         s.InkProfile = (ProfileCombo.SelectedItem as string) == CustomProfile ? "" : ProfileCombo.SelectedItem as string ?? "";
      }
      else if (brand == "Afinia")
      {
         SaveChannel(s.AfiniaC, CPrice, CYield, CCons); SaveChannel(s.AfiniaM, MPrice, MYield, MCons);
         SaveChannel(s.AfiniaY, YPrice, YYield, YCons); SaveChannel(s.AfiniaK, KPrice, KYield, KCons);
         var g = Num(GcrBox);
         if (g > 0 && g <= 1) s.AfiniaGcr = g;
      }
      else
      {
         // Prices are keyed by consumable id, so an id shared by several models keeps one price
         // across model switches. Missing entries are created on demand.
         s.OkiModel = OkiModelCombo.SelectedItem as string ?? s.OkiModel;
         s.OkiWhiteCoverPct = Math.Clamp(Num(WhiteCoverBox), 0, 100);
         var h = Num(GapHBox); if (h >= 0) s.OkiGapHMm = h;
         var g = Num(GapVBox); if (g >= 0) s.OkiGapVMm = g;
         foreach (var (id, box) in _okiBoxes)
         {
            if (!s.OkiConsumables.TryGetValue(id, out var e)) s.OkiConsumables[id] = e = new AppSettings.Model.OkiEntry();
            e.PriceRand = Num(box);
         }
      }
   }

   /// <summary>
   /// An unknown or null model name falls back to OkiCostModel.Pro1050, so callers always get a
   /// model.
   /// </summary>
   static OkiCostModel.OkiModelDef CurrentOkiModel(string? name)
      => OkiCostModel.Models.FirstOrDefault(m => m.Name == name) ?? OkiCostModel.Pro1050;

   void OkiModel_Changed(object sender, SelectionChangedEventArgs e)
   {
      if (!_ready) return;
      _ready = false;
      var s = AppSettings.Current;
      // The old model's prices are stored before the grid is rebuilt, because BuildOkiGrid
      // discards the current boxes and reloads prices from the settings.
      foreach (var (id, box) in _okiBoxes)
      {
         if (!s.OkiConsumables.TryGetValue(id, out var ent)) s.OkiConsumables[id] = ent = new AppSettings.Model.OkiEntry();
         ent.PriceRand = Num(box);
      }
      s.OkiModel = OkiModelCombo.SelectedItem as string ?? "Pro1050";
      BuildOkiGrid(CurrentOkiModel(s.OkiModel));
      _ready = true;
      Recalculate();
   }

   /// <summary>
   /// Row 0 is the header, and each consumable adds one row from row 1 down. Each new box is wired
   /// to Inputs_Changed, so typing a price triggers a recalculation.
   /// </summary>
   void BuildOkiGrid(OkiCostModel.OkiModelDef model)
   {
      var s = AppSettings.Current;
      _okiBoxes.Clear();
      OkiGrid.Children.Clear();
      OkiGrid.RowDefinitions.Clear();
      OkiGrid.ColumnDefinitions.Clear();
      OkiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      OkiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
      OkiGrid.RowDefinitions.Add(new RowDefinition());
      AddOkiCell(new TextBlock { Text = "Consumable", FontSize = 11, Foreground = Brushes.Gray }, 0, 0);
      AddOkiCell(new TextBlock { Text = $"Your price ({_sym})", FontSize = 11, Foreground = Brushes.Gray }, 0, 1);
      var r = 1;
      foreach (var c in model.Consumables)
      {
         OkiGrid.RowDefinitions.Add(new RowDefinition());
         AddOkiCell(new TextBlock { Text = c.Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, r, 0);
         s.OkiConsumables.TryGetValue(c.Id, out var ent);
         var box = new TextBox
         {
            Margin = new Thickness(0, 1, 0, 1),
            Text = ent is { PriceRand: > 0 } ? ent.PriceRand.ToString("0.##", CultureInfo.InvariantCulture) : ""
         };
         box.TextChanged += Inputs_Changed;
         AddOkiCell(box, r, 1);
         _okiBoxes[c.Id] = box;
         r++;
      }
      WhiteCoverLabel.Visibility = WhiteCoverBox.Visibility = model.HasWhite ? Visibility.Visible : Visibility.Collapsed;
      // The coverage box keeps the same meaning either way; only the wording changes when the
      // model name contains "clear".
      WhiteCoverLabel.Text = model.Name.Contains("clear", StringComparison.OrdinalIgnoreCase) ? "Clear coverage %:" : "White coverage %:";
   }

   void AddOkiCell(UIElement el, int row, int col)
   {
      Grid.SetRow(el, row);
      Grid.SetColumn(el, col);
      OkiGrid.Children.Add(el);
   }

   // One-time move to the per-channel model: a saved cartridge price/yield/consumption from
   // the flat-fields era fills all four channels so nothing has to be re-entered. Runs only
   // while every per-channel figure is still unset, so once a channel exists the migration
   // never touches user input again.
   static void MigrateLegacyFlatFields(AppSettings.Model s)
   {
      // Any price on any channel, or a cyan consumption figure, counts as already migrated.
      if (s.InkC.PriceRand > 0 || s.InkM.PriceRand > 0 || s.InkY.PriceRand > 0 || s.InkK.PriceRand > 0
          || s.InkC.ConsumptionMlPerM2 > 0)
         return;
      if (s.InkCartridgePriceRand <= 0)
         return;
      // Example: old price 300 with no yield or consumption saved gives each of the four channels
      // 300, 50 ml and 4 ml/m².
      foreach (var ch in new[] { s.InkC, s.InkM, s.InkY, s.InkK })
      {
         ch.PriceRand = s.InkCartridgePriceRand;
         ch.YieldMl = s.InkCartridgeYieldMl > 0 ? s.InkCartridgeYieldMl : 50;
         ch.ConsumptionMlPerM2 = s.InkConsumptionMlPerM2 > 0 ? s.InkConsumptionMlPerM2 : 4;
      }
   }

   /// <summary>
   /// Zero is shown as a blank box, so "not entered" and zero look the same and both read back as
   /// 0.
   /// </summary>
   static void LoadChannel(AppSettings.Model.InkChannel ch, TextBox price, TextBox yield, TextBox cons)
   {
      price.Text = ch.PriceRand > 0 ? ch.PriceRand.ToString("0.##", CultureInfo.InvariantCulture) : "";
      yield.Text = ch.YieldMl > 0 ? ch.YieldMl.ToString("0.##", CultureInfo.InvariantCulture) : "";
      cons.Text = ch.ConsumptionMlPerM2 > 0 ? ch.ConsumptionMlPerM2.ToString("0.###", CultureInfo.InvariantCulture) : "";
   }

   static void SaveChannel(AppSettings.Model.InkChannel ch, TextBox price, TextBox yield, TextBox cons)
   {
      ch.PriceRand = Num(price);
      var y = Num(yield);
      // A blank or zero yield leaves the saved yield as it was. Price and consumption are
      // overwritten even with 0, so clearing them removes them.
      if (y > 0) ch.YieldMl = y;
      ch.ConsumptionMlPerM2 = Num(cons);
   }

   /// <summary>
   /// Commas become dots, so "1,5" reads as 1.5. Anything that does not parse, and any negative
   /// value, becomes 0, so 0 throughout means "not entered".
   /// </summary>
   static double Num(TextBox box) =>
      double.TryParse(box.Text.Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : 0;

   void Profile_Changed(object sender, SelectionChangedEventArgs e)
   {
      if (!_ready) return;
      if (_brand == "Afinia")
      {
         // Afinia carries the driver (gamma/GCR) alongside the calibrated consumption.
         var d = AfiniaProfiles.Find(ProfileCombo.SelectedItem as string);
         if (d == null) { Recalculate(); return; }
         // Each box write below fires Ink_Changed and an intermediate Recalculate that saves
         // part-updated values; the final Recalculate leaves the complete set saved.
         _applyingProfile = true;
         CCons.Text = d.CMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
         MCons.Text = d.MMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
         YCons.Text = d.YMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
         KCons.Text = d.KMlPerM2.ToString("0.###", CultureInfo.InvariantCulture);
         GcrBox.Text = d.Gcr.ToString("0.##", CultureInfo.InvariantCulture);
         // Yields are replaced only when the profile states a cartridge size; otherwise the user's
         // yields stay.
         if (d.CartridgeMl > 0) CYield.Text = MYield.Text = YYield.Text = KYield.Text = d.CartridgeMl.ToString("0.##", CultureInfo.InvariantCulture);
         _afiniaGamma = d.Gamma;
         _applyingProfile = false;
         Recalculate();
         return;
      }
      var p = InkProfiles.All.FirstOrDefault(x => x.Name == ProfileCombo.SelectedItem as string);
      // Choosing Custom on the default brand resets its gamma to 1, so coverage returns to the
      // plain Split while the boxes keep their numbers.
      if (p is null) { _epsonGamma = 1; Recalculate(); return; }
      _epsonGamma = p.Gamma;
      _applyingProfile = true;
      CCons.Text = p.CMl.ToString("0.##", CultureInfo.InvariantCulture); MCons.Text = p.MMl.ToString("0.##", CultureInfo.InvariantCulture);
      YCons.Text = p.YMl.ToString("0.##", CultureInfo.InvariantCulture); KCons.Text = p.KMl.ToString("0.##", CultureInfo.InvariantCulture);
      var y = p.YieldMl.ToString("0.##", CultureInfo.InvariantCulture);
      CYield.Text = MYield.Text = YYield.Text = KYield.Text = y;
      GcrBox.Text = p.Gcr.ToString("0.##", CultureInfo.InvariantCulture);
      _applyingProfile = false;
      Recalculate();
   }

   /// <summary>
   /// Returns extra text only for the second brand with at least 1% inked area. Example: channel
   /// coverages summing to 0.30 over 0.25 inked give 1.20, which falls in the middle band.
   /// </summary>
   string AfiniaLayeringNote(CostEstimator.Coverage cov)
   {
      if (_brand != "Afinia" || _sampler == null) return "";
      var inked = _sampler.InkedFraction();
      // This floor also keeps the division below away from a near-zero inked fraction.
      if (inked < 0.01) return "";
      var layering = (cov.C + cov.M + cov.Y + cov.K) / inked;
      var band = layering < 0.7 ? "light vector/pastel territory" : layering < 1.6 ? "standard product branding" : "rich/dark photographic";
      return $"\n   Inked area {inked:P0} · channel layering Cm ≈ {layering:0.00} — {band}" +
             " (Afinia's scale: 0.45 light · 1.00 standard · 2.20 dark). Measured, not assumed.";
   }

   void FillProfileCombo(string brand)
   {
      ProfileCombo.Items.Clear();
      ProfileCombo.Items.Add(CustomProfile);
      if (brand == "Afinia")
      {
         foreach (var f in AfiniaProfiles.L502) ProfileCombo.Items.Add(f.Name);
         foreach (var f in AfiniaProfiles.L901) ProfileCombo.Items.Add(f.Name);
      }
      else foreach (var p in InkProfiles.All) ProfileCombo.Items.Add(p.Name);
   }

   void Ink_Changed(object sender, RoutedEventArgs e)
   {
      if (!_ready) return;
      // Price edits are excluded because profiles never set prices. An edit to yield, consumption
      // or GCR on the default brand switches the profile to Custom, with _ready held false so
      // Profile_Changed stays silent; the gamma goes back to 1 here, as Custom has it.
      if (_brand == "Epson" && !_applyingProfile && sender != CPrice && sender != MPrice && sender != YPrice && sender != KPrice)
      { _ready = false; ProfileCombo.SelectedItem = CustomProfile; _ready = true; _epsonGamma = 1; }
      Recalculate();
   }

   void CopyRow_Click(object sender, RoutedEventArgs e)
   {
      // The nine box writes would each trigger a recalculation; holding _ready false reduces them
      // to the single call below.
      _ready = false;
      MPrice.Text = YPrice.Text = KPrice.Text = CPrice.Text;
      MYield.Text = YYield.Text = KYield.Text = CYield.Text;
      MCons.Text = YCons.Text = KCons.Text = CCons.Text;
      _ready = true;
      Recalculate();
   }

   void Roll_Changed(object sender, RoutedEventArgs e)
   {
      if (!_ready) return;
      var roll = Num(RollPriceBox);
      var count = Num(RollCountBox);
      // Example: a roll price of 450 over 1000 labels writes 0.45 into the per-label box. With no
      // roll price, or fewer than one label, the per-label box is left alone.
      if (roll > 0 && count >= 1)
      {
         _ready = false;
         MediaPerLabelBox.Text = (roll / count).ToString("0.####", CultureInfo.InvariantCulture);
         _ready = true;
      }
      Recalculate();
   }

   void ApplyCurrencyLabels()
   {
      MediaCostCurrencyLabel.Text = "Cost per label (" + _sym + ")";
      RollPriceCurrencyLabel.Text = "…or roll price (" + _sym + ")";
      CartridgePriceCurrencyLabel.Text = "Cartridge price (" + _sym + ")";
   }

   void Currency_Changed(object sender, SelectionChangedEventArgs e)
   {
      // When Custom is chosen, the typed symbol is kept and only the stored code becomes "Custom".
      // Currencies[SelectedIndex] works because the combo items were added in Currencies order
      // with Custom last.
      if (_initialisingCurrency || CurrencyCombo.SelectedItem is not string code) return;
      var s = AppSettings.Current;
      if (code == CustomProfile)
      {
         CurrencyCustomBox.Visibility = Visibility.Visible;
         // This write fires CurrencyCustom_Changed, which saves the same symbol again.
         if (string.IsNullOrWhiteSpace(CurrencyCustomBox.Text))
            CurrencyCustomBox.Text = s.CurrencySymbol;
         s.CurrencyCode = CustomProfile;
      }
      else
      {
         CurrencyCustomBox.Visibility = Visibility.Collapsed;
         var c = Currencies[CurrencyCombo.SelectedIndex];
         s.CurrencyCode = c.Code;
         s.CurrencySymbol = c.Symbol;
      }
      _sym = s.CurrencySymbol;
      AppSettings.Save();
      ApplyCurrencyLabels();
      Recalculate();
   }

   void CurrencyCustom_Changed(object sender, TextChangedEventArgs e)
   {
      if (_initialisingCurrency) return;
      var s = AppSettings.Current;
      // A blank custom box falls back to "R", so the results never show an empty symbol.
      s.CurrencySymbol = string.IsNullOrWhiteSpace(CurrencyCustomBox.Text) ? "R" : CurrencyCustomBox.Text.Trim();
      _sym = s.CurrencySymbol;
      AppSettings.Save();
      ApplyCurrencyLabels();
      Recalculate();
   }

   void Inputs_Changed(object sender, RoutedEventArgs e)
   {
      if (!_ready) return;
      Recalculate();
   }

   /// <summary>
   /// Every recalculation also saves the brand and its fields. A media change larger than 1e-5 is
   /// written onto the template itself, and MediaCostChanged is raised.
   /// </summary>
   void Recalculate()
   {
      var media = Num(MediaPerLabelBox);
      var s = AppSettings.Current;
      s.EstimatorBrand = _brand;
      SaveBrand(_brand);
      AppSettings.Save();
      if (Math.Abs(_template.Media.CostPerLabelRand - media) > 1e-5)
      {
         _template.Media.CostPerLabelRand = media;
         MediaCostChanged = true;
      }

      // With no measured coverage only the media figure can be known, so all result lines except
      // the coverage notice are cleared and nothing is totalled.
      if (_sampler is null)
      {
         CoverageLine.Text = "Coverage could not be measured for this label.";
         InkLine.Text = ChannelLine.Text = MediaLine.Text = TotalLine.Text = RunLine.Text = "";
         return;
      }

      double ink;
      switch (_brand)
      {
         case "OKI":
            ink = RecalculateOki();
            break;
         default:
            ink = RecalculateInkMl();
            break;
      }

      MediaLine.Text = media > 0 ? $"Media: {_sym}{media:0.####} per label" : "Media: enter your media cost per label (or roll price ÷ labels per roll).";

      // Ink and media each count as 0 when not entered, so the total appears once either one is
      // priced. Example: 0.024 ink plus 0.45 media with a quantity of 1000 gives a run of 474.00.
      var total = ink + media;
      if (total > 0)
      {
         TotalLine.Text = $"Estimated cost per label: {_sym}{total:0.####}";
         var qty = Num(QuantityBox);
         RunLine.Text = qty >= 1 ? $"Run of {qty:N0}: {_sym}{total * qty:N2}" : "";
      }
      else
      {
         TotalLine.Text = "Enter your prices above to see a cost.";
         RunLine.Text = "";
      }
   }

   /// <summary>Epson and Afinia: channel volume (ml at 100% fill × coverage × volume/area) × unit cost.</summary>
   double RecalculateInkMl()
   {
      // A GCR outside (0, 1] falls back to 0.9 for the calculation without changing the box.
      var g = Num(GcrBox);
      if (g <= 0 || g > 1) g = 0.9;
      var cov = _brand == "Afinia" && Math.Abs(_afiniaGamma - 1.0) > 1e-9 ? _sampler!.SplitAfinia(g, _afiniaGamma)
         : _brand == "Epson" && Math.Abs(_epsonGamma - 1.0) > 1e-9 ? _sampler!.SplitEpson(g, _epsonGamma)
         : _sampler!.Split(g);
      // Media size in mm² divided by 1,000,000 gives m²; a 100 × 50 mm label is 0.005 m².
      var areaM2 = _template.Media.WidthMm * _template.Media.HeightMm / 1_000_000.0;
      CoverageLine.Text = $"Measured ink coverage (GCR {g:0.##}) — C {cov.C:P1} · M {cov.M:P1} · Y {cov.Y:P1} · K {cov.K:P1}" + AfiniaLayeringNote(cov);
      (string name, double pct, TextBox priceBox, TextBox yieldBox, TextBox consBox)[] channels =
      [
         ("C", cov.C, CPrice, CYield, CCons), ("M", cov.M, MPrice, MYield, MCons),
         ("Y", cov.Y, YPrice, YYield, YCons), ("K", cov.K, KPrice, KYield, KCons),
      ];
      double totalMl = 0, totalCost = 0;
      var anyPrice = false;
      var allPriced = true;
      var detail = new List<string>();
      foreach (var (name, pct, priceBox, yieldBox, consBox) in channels)
      {
         var price = Num(priceBox);
         var yield = Num(yieldBox);
         var cons = Num(consBox);
         // Example: 20% cyan × 0.005 m² × 4 ml/m² = 0.004 ml, shown as 4 µl. At a price of 300 for
         // 50 ml, that costs 0.024.
         var ml = pct * areaM2 * cons;          // ml of THIS channel actually used for the label
         totalMl += ml;
         // Ink volume counts every channel, but cost counts only channels with price, yield and
         // consumption all set; any channel left out clears allPriced.
         if (price > 0 && yield > 0 && cons > 0)
         {
            var cost = ml * (price / yield);    // the channel's own cartridge, per ml of its yield
            totalCost += cost;
            anyPrice = true;
            detail.Add($"{name} {_sym}{cost:0.####}");
         }
         else allPriced = false;
      }

      if (anyPrice)
      {
         InkLine.Text = $"Ink: ~{totalMl * 1000:0.##} µl per label → {_sym}{totalCost:0.####}" + (allPriced ? "" : "  (channels without a price excluded)");
         ChannelLine.Text = string.Join(" · ", detail);
      }
      else
      {
         InkLine.Text = _brand == "Epson"
            ? "Ink: enter your cartridge prices (a profile fills consumption and yields; prices are yours)."
            : "Ink: enter your cartridge prices, yields and consumption per channel.";
         ChannelLine.Text = "";
      }
      return totalCost;
   }

   double RecalculateOki()
   {
      var gcr = Num(GcrBox);
      if (gcr <= 0 || gcr > 1) gcr = 0.9;
      var cov = _brand == "Afinia" && Math.Abs(_afiniaGamma - 1.0) > 1e-9 ? _sampler!.SplitAfinia(gcr, _afiniaGamma)
         : _brand == "Epson" && Math.Abs(_epsonGamma - 1.0) > 1e-9 ? _sampler!.SplitEpson(gcr, _epsonGamma)
         : _sampler!.Split(gcr);
      // Declared coverage is clamped to 0–100 and passed as a fraction, so 40 becomes 0.4 under
      // the "W" key.
      var white = Math.Clamp(Num(WhiteCoverBox), 0, 100);
      var model = CurrentOkiModel(OkiModelCombo.SelectedItem as string);
      CoverageLine.Text = $"Measured coverage — C {cov.C:P1} · M {cov.M:P1} · Y {cov.Y:P1} · K {cov.K:P1}" +
                          (model.HasWhite ? $" · W {white / 100:P1} (declared)" : "");
      var coverage = new Dictionary<string, double>
         { ["C"] = cov.C, ["M"] = cov.M, ["Y"] = cov.Y, ["K"] = cov.K, ["W"] = white / 100 };
      // Prices come from the current grid boxes by consumable id, and an id with no box is priced
      // at 0.
      var lines = OkiCostModel.Compute(model, _template.Media.WidthMm, _template.Media.HeightMm, coverage,
         Num(GapHBox), Num(GapVBox),
         id => _okiBoxes.TryGetValue(id, out var b) ? Num(b) : 0,
         _ => 0);
      // A negative CostPerLabel marks an item left out for lack of a price; it is listed by name
      // and kept out of both sums. Items of kind "toner" count as prints, and everything else
      // counts as wear.
      double prints = lines.Where(l => l.CostPerLabel >= 0 && l.Item.Kind == "toner").Sum(l => l.CostPerLabel);
      double wear = lines.Where(l => l.CostPerLabel >= 0 && l.Item.Kind != "toner").Sum(l => l.CostPerLabel);
      var noPrice = lines.Where(l => l.CostPerLabel < 0).Select(l => l.Item.Name).ToList();
      var total = prints + wear;
      if (total > 0)
      {
         InkLine.Text = $"Consumables: {_sym}{total:0.####} per label  (toner {_sym}{prints:0.####} · wear items {_sym}{wear:0.####})";
         ChannelLine.Text = noPrice.Count == 0 ? "" : "No price entered — excluded: " + string.Join(", ", noPrice);
      }
      else
      {
         InkLine.Text = "Consumables: enter your prices per item.";
         ChannelLine.Text = "";
      }
      return total;
   }
}
