/*
 * Runs a WPF label-printing workflow: the user signs in or opens a saved catalog, collects
 * products into a cart with copy counts, sets a printer's label format, and submits a batch to
 * Windows. Catalog data comes from a CatalogClient sync, is saved by a LabelStore on disk, and is
 * shown through LabelRow objects. Those objects are held in two observable collections: rows for
 * the grid and cart for the selected subset, which share the same instances. Async work goes
 * through RunAsync, which sets the busy flag that the handlers check and that RefreshControls uses
 * to disable input. Closing the window cancels the lifetime token, which ends syncs and the
 * five-minute update poll. The catalog client, printer discovery, preparation, submission, update
 * check and download opener are injected delegates with Windows defaults.
 */
using MibeLor.Desktop.Services;
using MibeLor.Desktop.Services.Updates;
using MibeLor.Labels.Core;
using MibeLor.Labels.Printing;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MibeLor.Labels;

public partial class MainWindow : Window {
  /// <summary>
  /// Folder passed to LocalPreferences.Load/Save and to every LabelStore, so all persisted state
  /// lives under it.
  /// </summary>
  readonly string root;
  /// <summary>
  /// rows has one LabelRow per catalog item; cart holds the same instances whose Selected is true,
  /// in the order they were added. Nothing links the two automatically, so SetCatalog, AddRow,
  /// RemoveClick and Print each update both.
  /// </summary>
  readonly ObservableCollection<LabelRow> rows = new (), cart = new ();
  /// <summary>
  /// Builds a client for a canonical endpoint; SwitchEndpoint and LoadSaved call it whenever a new
  /// client is needed.
  /// </summary>
  readonly Func<string, CatalogClient> createClient;
  readonly Func<LabelPrinterInfo [] > discoverPrinters;
  readonly Func<string, PrinterLayout, LabelItem [], Task < PrinterPreparation >> preparePrinter;
  /// <summary>
  /// The last argument is a callback the submitter calls to obtain the print record id; Print
  /// passes store.BeginPrint so that record is created inside the submission.
  /// </summary>
  readonly Func<string, LabelBatch, LabelFormat, Func<Guid>, Task < Guid >> submitPrint;
  /// <summary>
  /// Result of the last discovery; SelectedPrinter falls back to a bare entry when a name is not in
  /// it.
  /// </summary>
  LabelPrinterInfo [] printerDetails = [];
  /// <summary>
  /// Its token is passed to login, sync, logout and the update poll; it is cancelled in Closing
  /// (unless printing) and disposed in Closed.
  /// </summary>
  readonly CancellationTokenSource lifetime = new ();
  LocalPreferences preferences = new ();
  LabelStore ? store;
  CatalogClient ? client;
  CatalogSnapshot ? snapshot;
  LabelRow ? previewRow;
  /// <summary>
  /// busy spans a whole RunAsync action; printing spans only the submission and vetoes closing;
  /// initialized makes handlers that fire during InitializeComponent return early; closed lets
  /// continuations skip UI work after close; loadingFormat mutes DraftFormatChanged while
  /// ApplyFormat fills the boxes.
  /// </summary>
  bool busy, printing, initialized, closed, loadingFormat;
  readonly UpdatePromptSession updateSession = new ();
  /// <summary>
  /// When null, PollUpdatesAsync returns at once and no update is ever offered.
  /// </summary>
  readonly Func<SemanticVersion, CancellationToken, Task<UpdateManifest ? >> ? updateChecker;
  readonly Action < Uri > openUpdateDownload;
  /// <summary>
  /// pendingUpdate is a found update waiting for the window to be idle; displayedUpdate is the one
  /// currently in the banner and the one the banner buttons act on.
  /// </summary>
  UpdateManifest ? pendingUpdate, displayedUpdate;

  /// <summary>
  /// Default storage is a folder under the user's local application data.
  /// </summary>
  public MainWindow () : this (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "MibeLor.Etiquetas")) { }

  public MainWindow (
    string storageRoot,
      Func<string, CatalogClient> ? clientFactory = null,
      Func<LabelPrinterInfo [] > ? printerDiscovery = null,
      Func<string, PrinterLayout, LabelItem [], Task < PrinterPreparation >> ? printerPreparation = null,
    Func<SemanticVersion, CancellationToken, Task<UpdateManifest?>>? updateChecker = null,
      Action < Uri > ? openUpdateDownload = null,
      Func<string, LabelBatch, LabelFormat, Func<Guid>, Task < Guid >> ? printSubmission = null) {
    root = storageRoot;
    createClient = clientFactory ?? (endpoint => new CatalogClient (endpoint));
    discoverPrinters = printerDiscovery??WindowsLabelPrinter.Discover;
    preparePrinter = printerPreparation ?? WindowsLabelPrinter.PrepareFromDriverAsync;
    submitPrint = printSubmission ?? WindowsLabelPrinter.SubmitAsync;
    this.updateChecker = updateChecker;
    // The default opener hands the URL to the shell, which opens it in the default browser.
    this.openUpdateDownload = openUpdateDownload ?? (url =>
      System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo (url.AbsoluteUri) { UseShellExecute = true }));
    InitializeComponent ();
    // Bindings are set after InitializeComponent because the named controls exist only from then
    // on.
    ProductsGrid.ItemsSource = rows;
    CartList.ItemsSource = cart;
    // The grid shows the default view of rows filtered by Matches; SearchChanged refreshes it on
    // each keystroke.
    CollectionViewSource.GetDefaultView (rows).Filter = Matches;
    // Clamps the size set in XAML to the work area so the window fits on small screens.
    Width = Math.Min (Width, SystemParameters.WorkArea.Width);
    Height = Math.Min (Height, SystemParameters.WorkArea.Height);
    // Unreadable or invalid preferences leave the defaults in place and show the message instead
    // of failing the window.
    try { preferences = LocalPreferences.Load (root); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
      StatusText.Text = ex.Message;
    }
    ServerBox.Text = preferences.Endpoint;
    // Set only once preferences and the server box are filled, so guarded handlers ignore any
    // events raised before this point.
    initialized = true;
    // On load, open the saved catalog without entering the workspace (enter=false), discover
    // printers, then focus the user box.
    Loaded += (_, _) => {
      LoadSaved (false);
      FindPrinters ();
      UserBox.Focus ();
    };
    // Started from a separate Loaded handler so it runs independently of the catalog and printer
    // setup above.
    Loaded += async (_, _) => await PollUpdatesAsync();
    // closed is set before Cancel so continuations that resume because of the cancellation already
    // see the window as closed.
    Closing += (_, e) => {
      if (printing) {
        e.Cancel = true;
        StatusText.Text = "Espera a que termine el envío a Windows antes de cerrar.";
      } else {
        closed = true;
        lifetime.Cancel ();
      }
    };
    Closed += (_, _) => {
      client?.Dispose ();
      lifetime.Dispose ();
    };
  }

  /// <summary>
  /// Gets the running version from the assembly's informational version; with no checker or an
  /// unparseable version, nothing is polled. Each round asks the checker and queues the result only
  /// if the policy allows it and it is strictly newer than the running version. Then it waits five
  /// minutes.
  /// </summary>
  async Task PollUpdatesAsync()
  {
    string? rawVersion = typeof(MainWindow).Assembly
      .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    if (updateChecker is null || !SemanticVersion.TryParse(rawVersion, out SemanticVersion current))
      return;
    CancellationToken cancellation = lifetime.Token;
    try
    {
      while (!cancellation.IsCancellationRequested)
      {
        UpdateManifest? update = await updateChecker(current, cancellation);
        // The await may finish after the window has closed; returning here keeps UI fields
        // untouched.
        if (closed)
          return;
        if (update is not null && LabelsUpdatePolicy.IsAllowed(update) && update.Version.CompareTo(current) > 0)
        {
          pendingUpdate = update;
          PresentPendingUpdate();
        }
        // The delay uses the lifetime token, so closing ends the wait with
        // OperationCanceledException, which the filter below swallows only when that token was
        // cancelled.
        await Task.Delay(TimeSpan.FromMinutes(5), cancellation);
      }
    }
    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
  }

  /// <summary>
  /// Called from the poll and from every RefreshControls, so an update found during busy or
  /// printing waits in pendingUpdate until the next refresh while idle. pendingUpdate is cleared
  /// before TryShow, so a version the session declines is dropped until a later poll finds it
  /// again.
  /// </summary>
  void PresentPendingUpdate()
  {
    if (busy || printing || pendingUpdate is not { } update)
      return;
    pendingUpdate = null;
    if (!updateSession.TryShow(update.Version))
      return;
    displayedUpdate = update;
    UpdateMessage.Text = "Etiquetas " + update.Version.CoreVersion +
      " está disponible. Descarga el instalador cuando te convenga.";
    UpdateBanner.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Hands the version to the session's Defer and hides the banner; the buttons are inert while
  /// busy or printing.
  /// </summary>
  void DeferUpdateClick(object sender, RoutedEventArgs e)
  {
    if (busy || printing || displayedUpdate is not { } update)
      return;
    updateSession.Defer(update.Version);
    displayedUpdate = null;
    UpdateBanner.Visibility = Visibility.Collapsed;
  }

  void DownloadUpdateClick(object sender, RoutedEventArgs e)
  {
    // The policy is checked again before opening the URL, not only when the update was queued.
    if (busy || printing || displayedUpdate is not { } update ||
        !LabelsUpdatePolicy.IsAllowed(update))
      return;
    try
    {
      openUpdateDownload(update.DownloadUrl);
      displayedUpdate = null;
      UpdateBanner.Visibility = Visibility.Collapsed;
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
    {
      // On failure the banner stays up with displayedUpdate kept, so the user can press the button
      // again or defer.
      UpdateMessage.Text = "No se pudo abrir el navegador. Intenta Descargar otra vez o elige Ahora no.";
    }
  }

  /// <summary>
  /// With an empty query every row passes. Otherwise product and unit are substring-matched
  /// ignoring case under the current culture, and barcodes ordinally ignoring case. For example,
  /// query "750" keeps any row whose main or additional barcode contains "750".
  /// </summary>
  bool Matches (object value) {
    if (value is not LabelRow row) return false;
    string query = SearchBox.Text.Trim ();
    return query.Length == 0 || row.Item.Product.Contains (query, StringComparison.CurrentCultureIgnoreCase) ||
      row.Item.Unit.Contains (query, StringComparison.CurrentCultureIgnoreCase) ||
      (row.Item.Barcode?.Contains (query, StringComparison.OrdinalIgnoreCase) ?? false) ||
      (row.Item.AdditionalBarcodes?.Any (code => code.Contains (query, StringComparison.OrdinalIgnoreCase)) ?? false);
  }

  /// <summary>
  /// TextChanged can fire while the window is still being built, before the filter's inputs are
  /// ready.
  /// </summary>
  void SearchChanged (object sender, TextChangedEventArgs e) {
    if (initialized)
      CollectionViewSource.GetDefaultView (rows).Refresh ();
  }

  /// <summary>
  /// Enter treats the search text as a scanned code. It needs the workspace visible and enabled,
  /// and the box is cleared whatever the outcome so the next scan starts empty.
  /// </summary>
  void SearchKeyDown (object sender, KeyEventArgs e) {
    if (e.Key != Key.Enter) return;
    e.Handled = true;
    if (busy || WorkspacePanel.Visibility != Visibility.Visible || !WorkspacePanel.IsEnabled) return;
    string code = SearchBox.Text.Trim ();
    if (code.Length == 0) return;
    // Two results are enough to tell none, one or several matches apart without scanning for all
    // duplicates.
    LabelRow [] exact = rows.Where (x => x.Item.MatchesBarcode (code)).Take (2).ToArray ();
    SearchBox.Clear ();
    if (exact.Length == 1) {
      // A new row starts at 1 copy; a row already in the cart gets +1. The status line is written
      // only when AddRow accepted the change.
      if (AddRow (exact [0]))
        StatusText.Text = "Agregado: " + exact [0].Item.Product + " · " + exact [0].Copies + " etiquetas.";
    } else {
      StatusText.Text = exact.Length == 0
        ? "Código no encontrado. Sincroniza el catálogo o busca el producto por nombre."
        : "El código corresponde a varias presentaciones. Busca y agrega la presentación correcta.";
    }
    SearchBox.Focus ();
  }

  /// <summary>
  /// Server text is canonicalised first, so spelling variants of the same endpoint keep the current
  /// store. A different endpoint disposes the client and builds a new client and store, clears
  /// catalog and cart, and persists the endpoint. Callers rely on store being non-null afterwards.
  /// </summary>
  void SwitchEndpoint () {
    string endpoint = ApiEndpoint.Canonical (ServerBox.Text);
    if (store?.Endpoint == endpoint) return;
    client?.Dispose ();
    client = createClient (endpoint);
    store = new LabelStore (root, endpoint);
    ClearCatalog ();
    preferences.Endpoint = endpoint;
    preferences.Save (root);
  }

  void ClearCatalog () {
    // Handlers are removed before clearing so discarded rows stop calling RowChanged.
    foreach (var row in rows)
      row.PropertyChanged -= RowChanged;
    snapshot = null;
    rows.Clear ();
    cart.Clear ();
    previewRow = null;
    PreviewImage.Source = null;
    UpdateCounts ();
  }

  /// <summary>
  /// Hides both settings and workspace and re-enables the workspace, because SettingsClick disables
  /// it and this path can be reached while settings are open.
  /// </summary>
  void ShowLogin () {
    SettingsPanel.Visibility = WorkspacePanel.Visibility = Visibility.Collapsed;
    WorkspacePanel.IsEnabled = true;
    LoginPanel.Visibility = Visibility.Visible;
    PinBox.Clear ();
    UserBox.Focus ();
  }

  void ShowWorkspace (bool online) {
    LoginPanel.Visibility = Visibility.Collapsed;
    WorkspacePanel.Visibility = Visibility.Visible;
    SessionText.Text = online
      ? "Conectado · Siempre precio al detalle"
      : "Catálogo guardado · Siempre precio al detalle";
    SearchBox.Focus ();
  }

  /// <summary>
  /// enter=false (startup) only loads the saved catalog for the current server. enter=true (offline
  /// button) also replaces the client and opens the workspace in offline mode. If no catalog is
  /// saved, any catalog on screen is cleared.
  /// </summary>
  void LoadSaved (bool enter) {
    try {
      SwitchEndpoint ();
      // The non-null assertion holds because SwitchEndpoint either keeps a store whose endpoint
      // matches or creates one.
      CatalogSnapshot ? saved = store!.Load ();
      if (saved is not null) {
        SetCatalog (saved);
        ShowSyncStatus (false);
        if (enter) {
          // Replaces the client for the same endpoint, so whatever state the previous client held
          // is dropped.
          client?.Dispose ();
          client = createClient (store.Endpoint);
          PinBox.Clear ();
          ShowWorkspace (false);
        }
      } else {
        ClearCatalog ();
        StatusText.Text = "Esta computadora todavía no tiene un catálogo guardado para este servidor. Conecta y sincroniza primero.";
      }
      RefreshControls ();
    }
    catch (Exception ex) { ShowError (ex); }
  }

  void OfflineClick (object sender, RoutedEventArgs e) {
    if (!busy) LoadSaved (true);
  }

  async void ConnectClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    await RunAsync (async () => {
      SwitchEndpoint ();
      // The PIN is cleared in finally so it leaves the box whether login succeeds or throws; Sync
      // only runs after a successful login.
      try { await client!.LoginAsync (UserBox.Text.Trim (), PinBox.Password, lifetime.Token); } finally { PinBox.Clear (); }
      await Sync ();
      if (!closed) ShowWorkspace (true);
    });
    // Runs after RunAsync has finished, so its own focus handling for the login panel has already
    // happened.
    if (!closed && WorkspacePanel.Visibility == Visibility.Visible) SearchBox.Focus ();
  }

  async void SyncClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    await RunAsync (async () => {
      SwitchEndpoint ();
      // Throwing after ShowLogin lets RunAsync display the message, since ShowError shows
      // InvalidDataException text verbatim.
      if (!client!.IsAuthenticated) {
        ShowLogin ();
        throw new InvalidDataException ("Inicia sesión para actualizar los precios. También puedes volver al catálogo guardado.");
      }
      await Sync ();
    });
  }

  async Task Sync () {
    StatusText.Text = "Sincronizando catálogo y preparando códigos faltantes…";
    CatalogSnapshot catalog = await client!.SynchronizeAsync (lifetime.Token);
    // Checked after the await so a catalog that arrives after the window closed is neither saved
    // nor shown.
    lifetime.Token.ThrowIfCancellationRequested ();
    // Saved before SetCatalog, so the catalog shown and the one offered offline afterwards are the
    // same.
    store!.Save (catalog);
    SetCatalog (catalog);
    ShowSyncStatus (true);
  }

  /// <summary>
  /// Rebuilds every row from the new catalog while keeping the cart. Selected quantities are keyed
  /// by ProductUnitId and reapplied to the new rows; items missing from the new catalog drop out.
  /// For example, a cart entry for unit 42 with "3" comes back selected with "3". The cart is
  /// refilled in catalog order, not in the order items were added.
  /// </summary>
  public void SetCatalog (CatalogSnapshot catalog) {
    var selected = rows.Where (x => x.Selected).ToDictionary (x => x.Item.ProductUnitId, x => x.QuantityText);
    foreach (var row in rows) row.PropertyChanged -= RowChanged;
    rows.Clear ();
    cart.Clear ();
    previewRow = null;
    PreviewImage.Source = null;
    snapshot = catalog;
    PreviewMessage.Text = "Toca un producto para ver su etiqueta.";
    foreach (var item in catalog.Items) {
      var row = new LabelRow (item);
      if (selected.TryGetValue (item.ProductUnitId, out string ? qty)) {
        row.Selected = true;
        row.QuantityText = qty;
        cart.Add (row);
      }
      row.PropertyChanged += RowChanged;
      rows.Add (row);
    }
    // Selecting the first row raises ProductSelected, which previews it.
    if (rows.Count > 0) ProductsGrid.SelectedIndex = 0;
    UpdateCounts ();
    RefreshControls ();
  }

  void ShowSyncStatus (bool online) {
    StatusText.Text = snapshot is null
      ? "Sin catálogo guardado."
      : (online ? "Sincronizado" : "Catálogo guardado · sin conexión verificada") +
      " · " + snapshot.Items.Length + " presentaciones · Última actualización: " +
      snapshot.SyncedAt.ToLocalTime ().ToString ("dd/MM/yyyy HH:mm") + ". Siempre precio al detalle.";
  }

  /// <summary>
  /// Only quantity and selection changes can affect the totals and whether printing is allowed.
  /// </summary>
  void RowChanged (object? sender, PropertyChangedEventArgs e) {
    if (e.PropertyName is nameof (LabelRow.QuantityText) or nameof (LabelRow.Selected)) {
      UpdateCounts ();
      RefreshControls ();
    }
  }

  /// <summary>
  /// The cart must be non-empty, every typed quantity must be valid, and the total must be at most
  /// 1000. For example, three products at 400 copies each total 1200 and fail, although each is
  /// under 999.
  /// </summary>
  bool ValidCart => cart.Count > 0 && cart.All (x => !x.HasQuantityError) && cart.Sum (x => x.Copies) <= 1000;

  /// <summary>
  /// Uses the same three checks as ValidCart for the counter text and colour; quantity errors take
  /// priority over the total limit.
  /// </summary>
  void UpdateCounts () {
    int copies = cart.Sum (x => x.Copies);
    CountText.Text = cart.Any (x => x.HasQuantityError)
      ? "Corrige las cantidades: de 1 a 999."
      : copies > 1000
      ? "Máximo 1.000 etiquetas por envío."
      : $"{cart.Count} productos · {copies} etiquetas";
    CountText.Foreground = cart.Any (x => x.HasQuantityError) || copies > 1000 ? Brushes.Firebrick : new SolidColorBrush (Color.FromRgb (82, 96, 87));
    EmptyText.Visibility = cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    PrintButton.Content = ValidCart ? $"Imprimir {copies} etiquetas" : "Imprimir etiquetas";
  }

  void AddClick (object sender, RoutedEventArgs e) {
    if (busy || sender is not FrameworkElement { DataContext: LabelRow row }) return;
    AddRow (row);
  }

  /// <summary>
  /// A row already in the cart gets one more copy; a new row starts at 1 and is appended. It
  /// returns false only when ChangeQuantity refuses, so callers can skip their success message.
  /// </summary>
  bool AddRow (LabelRow row) {
    if (row.Selected) {
      if (!ChangeQuantity (row, 1)) return false;
    } else {
      row.Copies = 1;
      row.Selected = true;
      cart.Add (row);
    }
    ProductsGrid.SelectedItem = row;
    CartList.SelectedItem = row;
    CartList.ScrollIntoView (row);
    UpdateCounts ();
    RefreshControls ();
    return true;
  }

  void IncreaseClick (object sender, RoutedEventArgs e) {
    if (busy || sender is not FrameworkElement { DataContext: LabelRow row }) return;
    ChangeQuantity (row, 1);
  }

  void DecreaseClick (object sender, RoutedEventArgs e) {
    if (busy || sender is not FrameworkElement { DataContext: LabelRow row }) return;
    ChangeQuantity (row, -1);
  }

  /// <summary>
  /// Refuses while the typed quantity is invalid and keeps each row within 1 to 999. For example,
  /// 999 + 1 = 1000 is refused, and 1 − 1 = 0 is refused, so decreasing never removes a row; only
  /// Remove does.
  /// </summary>
  bool ChangeQuantity (LabelRow row, int delta) {
    if (row.HasQuantityError) {
      StatusText.Text = "Corrige primero la cantidad escrita: de 1 a 999.";
      return false;
    }
    int next = row.Copies + delta;
    if (next is < 1 or > 999) {
      StatusText.Text = "Cada producto admite de 1 a 999 etiquetas. Usa Quitar para retirarlo.";
      return false;
    }
    row.Copies += delta;
    return true;
  }

  /// <summary>
  /// Clearing Selected as well keeps SetCatalog from carrying the removed row into the next
  /// catalog.
  /// </summary>
  void RemoveClick (object sender, RoutedEventArgs e) {
    if (busy || sender is not FrameworkElement { DataContext: LabelRow row }) return;
    cart.Remove (row);
    row.Selected = false;
    UpdateCounts ();
    RefreshControls ();
  }

  /// <summary>
  /// Cart selection previews that row; grid selection previews whatever the grid has selected.
  /// </summary>
  void CartSelected (object sender, SelectionChangedEventArgs e) {
    if (CartList.SelectedItem is LabelRow selected)
      Preview (selected);
  }

  void ProductSelected (object sender, SelectionChangedEventArgs e) => Preview ();

  /// <summary>
  /// The client and store are discarded even if logout fails. Only the on-screen catalog is
  /// cleared; nothing here deletes the saved files.
  /// </summary>
  async void SessionClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    await RunAsync (async () => {
      try { if (client is not null) await client.LogoutAsync (lifetime.Token); } finally {
        client?.Dispose ();
        client = null;
        store = null;
        if (!closed) {
          ClearCatalog ();
          UserBox.Clear ();
          SearchBox.Clear ();
          ShowLogin ();
          StatusText.Text = "Sesión cerrada. El catálogo guardado sigue disponible en esta computadora.";
        }
      }
    });
  }

  /// <summary>
  /// The settings panel overlays the workspace, which stays disabled until CloseSettings re-enables
  /// it.
  /// </summary>
  void SettingsClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    SettingsMessage.Text = "";
    WorkspacePanel.IsEnabled = false;
    SettingsPanel.Visibility = Visibility.Visible;
    PrinterBox.Focus ();
  }

  void SaveSettingsClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    try {
      // Format validates first, so bad measurements or a missing printer save nothing, and the
      // error is copied into the settings panel.
      var format = Format ();
      if (PrinterBox.SelectedItem is not string printer)
        throw new InvalidDataException ("Selecciona una impresora instalada en Windows.");
      preferences.Printer = printer;
      preferences.Formats [printer] = format;
      preferences.Save (root);
      CloseSettings ();
      StatusText.Text = "Configuración guardada para " + printer + ".";
    }
    catch (Exception ex) { ShowError (ex); SettingsMessage.Text = StatusText.Text; }
  }

  /// <summary>
  /// Discards the draft by reselecting the saved printer (if still installed) and reloading that
  /// printer's format.
  /// </summary>
  void CancelSettingsClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    if (preferences.Printer is { } printer &&
        PrinterBox.Items.Contains (printer))
      PrinterBox.SelectedItem = printer;
    LoadPrinterFormat ();
    CloseSettings ();
  }

  void CloseSettings () {
    SettingsPanel.Visibility = Visibility.Collapsed;
    WorkspacePanel.IsEnabled = true;
    SettingsButton.Focus ();
    RefreshFormatSummary ();
    Preview ();
  }

  /// <summary>
  /// Parses each box with the current culture allowing only a decimal point, so signs and group
  /// separators fail. An empty paper width becomes null, and LabelFormat.Validate applies the
  /// remaining rules. Failures surface as InvalidDataException.
  /// </summary>
  LabelFormat Format () {
    double Number (TextBox box) {
      if (!double.TryParse (box.Text, System.Globalization.NumberStyles.AllowDecimalPoint,
          System.Globalization.CultureInfo.CurrentCulture, out double result))
        throw new InvalidDataException ("Escribe medidas numéricas válidas en milímetros.");
      return result;
    }
    var format = new LabelFormat (
      Number (WidthBox),
      Number (HeightBox),
      Number (MarginBox),
      RotateBox.IsChecked == true,
      string.IsNullOrWhiteSpace (PaperWidthBox.Text) ? null : Number (PaperWidthBox),
      TextOnWhiteBox.IsChecked == true);
    format.Validate ();
    return format;
  }

  void FormatChanged (object sender, TextChangedEventArgs e) => DraftFormatChanged ();
  void RotationChanged (object sender, RoutedEventArgs e) => DraftFormatChanged ();

  /// <summary>
  /// Any edit makes an earlier automatic preparation stale, so the message says so and the summary
  /// and preview are redrawn.
  /// </summary>
  void DraftFormatChanged () {
    if (!initialized || loadingFormat) return;
    RefreshFormatSummary ();
    PreparationText.Text = "Formato modificado. Guarda o Cancela este borrador. Preparar automáticamente leerá Windows y reemplazará el papel y los márgenes del borrador; la validación anterior ya no corresponde a estas medidas.";
    Preview ();
  }

  void RefreshFormatSummary () {
    // Both boxes empty means no format yet; a partly filled form goes through Format and ends in
    // the invalid-format message.
    if (string.IsNullOrWhiteSpace (WidthBox.Text) && string.IsNullOrWhiteSpace (HeightBox.Text)) {
      PrinterSummaryText.Text = "Sin formato. Selecciona y prepara la impresora en Configuración.";
      return;
    }
    try {
      var format = Format ();
      PrinterSummaryText.Text =
        $"Papel {format.PaperWidthMm ?? format.WidthMm:0.##} × {format.HeightMm:0.##} mm · margen {format.MarginMm:0.##} mm" +
        (format.Rotate ? " · giro 90°" : "") +
        (format.TextOnWhite ? $" · amarillo {format.WidthMm:0.##} mm" : "");
    }
    catch (InvalidDataException) {
      PrinterSummaryText.Text = "Formato inválido. Revisa las medidas, los márgenes y el giro en Configuración.";
    }
  }

  /// <summary>
  /// previewRow is set even when drawing fails, so test printing and preparation still use the
  /// chosen product.
  /// </summary>
  void Preview (LabelRow? selected = null) {
    var row = selected ?? ProductsGrid.SelectedItem as LabelRow;
    if (!initialized || row is null) return;
    previewRow = row;
    try {
      var format = Format ();
      var drawing = LabelRenderer.Draw (row.Item, format, 203);
      if (format.Rotate)
        drawing.Transform = new MatrixTransform (0, -1, 1, 0, 0, format.PageSize.Width);
      PreviewImage.Source = new DrawingImage (drawing);
      PreviewMessage.Text = row.Item.Product + " · " + row.Item.Unit;
    }
    catch (Exception ex) when (ex is InvalidDataException or ArgumentException) {
      PreviewImage.Source = null;
      PreviewMessage.Text = ex.Message;
    }
    RefreshControls ();
  }

  void FindPrinters () {
    try {
      // Keeps the current choice, or the saved printer if none is selected, and passes it to
      // PrinterProfiles.Select to decide what to select.
      string? selected = PrinterBox.SelectedItem as string ?? preferences.Printer;
      printerDetails = discoverPrinters ();
      PrinterBox.ItemsSource = printerDetails.Select (x => x.Name).ToArray ();
      // Setting SelectedItem raises PrinterChanged, which loads that printer's format.
      if (PrinterProfiles.Select (printerDetails, selected) is { } selectedPrinter)
        PrinterBox.SelectedItem = selectedPrinter;
      else {
        // With no printer chosen, the boxes are emptied and the user is asked to choose in
        // settings.
        ApplyFormat (null);
        PreparationText.Text = StatusText.Text =
          "Selecciona la impresora en Configuración. No se elige automáticamente una impresora desconocida o entre varios modelos compatibles.";
      }
    }
    catch (Exception ex) { ShowError (ex); }
  }

  void FindPrintersClick (object sender, RoutedEventArgs e) => FindPrinters ();

  void PrinterChanged (object sender, SelectionChangedEventArgs e) => LoadPrinterFormat ();

  void LoadPrinterFormat () {
    if (!initialized || PrinterBox.SelectedItem is not string printer) return;
    // A saved format for this printer, a stock profile, or null, as PrinterProfiles.Initial
    // decides from the printer details and saved formats.
    LabelFormat? format = PrinterProfiles.Initial (SelectedPrinter (printer), preferences.Formats);
    ApplyFormat (format);
    PreparationText.Text = preferences.Formats.ContainsKey (printer)
      ? "Se conserva el formato guardado para esta impresora. Preparar automáticamente leerá el papel y los márgenes de Windows y reemplazará esos datos del borrador sin imprimir; Guarda o Cancela el resultado."
      : format == PrinterProfiles.WhiteYellowStock
      ? PrinterProfiles.StockDescription
      : "Sin formato guardado. Pulsa Preparar automáticamente para leer el tamaño configurado en Windows, o indica las medidas. Windows no identifica las franjas de color.";
    // The extra status hint appears only when the stock white/yellow proposal is used without a
    // saved format.
    if (!preferences.Formats.ContainsKey (printer) && format == PrinterProfiles.WhiteYellowStock)
      StatusText.Text = "Propuesta blanco/amarillo: papel 37 × 67,25 mm, amarillo 20 mm. " +
                       "Preparar automáticamente leerá el papel configurado en Windows. " +
                       "Revisa las franjas antes de imprimir.";
  }

  LabelPrinterInfo SelectedPrinter (string name) =>
    printerDetails.FirstOrDefault (x => x.Name == name) ?? new (name, "");

  /// <summary>
  /// loadingFormat stops each box assignment from triggering DraftFormatChanged, and finally resets
  /// it even if a conversion throws. Summary and preview then run once. A null format empties the
  /// boxes but leaves the margin at "2".
  /// </summary>
  void ApplyFormat (LabelFormat? format) {
    loadingFormat = true;
    try {
      WidthBox.Text = format?.WidthMm.ToString (System.Globalization.CultureInfo.CurrentCulture) ?? "";
      HeightBox.Text = format?.HeightMm.ToString (System.Globalization.CultureInfo.CurrentCulture) ?? "";
      MarginBox.Text = format?.MarginMm.ToString (System.Globalization.CultureInfo.CurrentCulture) ?? "2";
      RotateBox.IsChecked = format?.Rotate == true;
      PaperWidthBox.Text = format?.PaperWidthMm?.ToString (System.Globalization.CultureInfo.CurrentCulture) ?? "";
      TextOnWhiteBox.IsChecked = format?.TextOnWhite == true;
    } finally {
      loadingFormat = false;
    }
    RefreshFormatSummary ();
    Preview ();
  }

  async void PreparePrinterClick (object sender, RoutedEventArgs e) {
    if (busy) return;
    SettingsMessage.Text = "";
    await RunAsync (async () => {
      try {
        if (PrinterBox.SelectedItem is not string printer)
          throw new InvalidDataException ("Selecciona una impresora instalada en Windows.");
        // Manual mode is chosen when the text-on-white box is ticked or a paper width is typed;
        // the label width is then required and sent as the paper width.
        bool requestedManual = TextOnWhiteBox.IsChecked == true ||
          !string.IsNullOrWhiteSpace (PaperWidthBox.Text);
        double? requestedPaper = null;
        if (requestedManual) {
          if (!double.TryParse (WidthBox.Text, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.CurrentCulture, out double width))
            throw new InvalidDataException ("Indica el ancho de etiqueta o franja en milímetros. Windows no identifica las franjas de color.");
          requestedPaper = width;
        }
        // Automatic mode means width and height are empty and manual mode is off; rotation is then
        // left null and no layout is passed.
        bool automatic = string.IsNullOrWhiteSpace (WidthBox.Text) &&
          string.IsNullOrWhiteSpace (HeightBox.Text) && !requestedManual;
        var requested = new PrinterLayout (
          requestedPaper,
          automatic ? null : RotateBox.IsChecked == true,
          TextOnWhiteBox.IsChecked == true);
        requested.Validate ();
        PreparationText.Text = "Leyendo el papel, los márgenes y la orientación de Windows… Se reemplazarán esos datos del borrador. No se enviará ninguna etiqueta.";
        // null! deliberately passes null through a non-nullable parameter for automatic mode; the
        // previewed item, if any, is also passed.
        var result = await preparePrinter (printer, automatic ? null! : requested, previewRow is null ? [] : [previewRow.Item]);
        // The result is discarded if the window closed or the printer changed while Windows was
        // being read.
        if (closed || PrinterBox.SelectedItem as string != printer) return;
        ApplyFormat (result.Format);
        PreparationText.Text = result.Summary + " Guarda o Cancela este formato. Windows no identifica las franjas de color.";
      }
      catch (Exception ex) when (!closed) {
        ShowError (ex);
        SettingsMessage.Text = StatusText.Text;
        PreparationText.Text = "La preparación no se completó. No se imprimió ni se cambió la configuración de Windows.";
      }
    });
  }

  async void PrintClick (object sender, RoutedEventArgs e) => await Print (false);
  async void TestPrintClick (object sender, RoutedEventArgs e) => await Print (true);

  /// <summary>
  /// Checks in order that a catalog is loaded, that the server box still matches the catalog's
  /// endpoint, and, for a normal print, that the cart is valid. Every label is rendered once before
  /// anything is saved or sent, so a render error aborts early. A normal print then empties the
  /// cart and resets copies to 1; a test print leaves the cart untouched.
  /// </summary>
  async Task Print (bool test) {
    if (busy) return;
    bool submitted = false;
    await RunAsync (async () => {
      if (store is null || snapshot is null)
        throw new InvalidDataException ("Carga primero el catálogo de esta computadora.");
      if (ApiEndpoint.Canonical (ServerBox.Text) != snapshot.Endpoint)
        throw new InvalidDataException ("Cambiaste el servidor. Carga o sincroniza su catálogo antes de imprimir.");
      if (!test && !ValidCart)
        throw new InvalidDataException ("Corrige la cantidad de copias antes de imprimir.");
      // A test print sends one copy of the previewed item. Otherwise the batch follows grid order,
      // not cart order.
      var selections = test && previewRow is not null
        ? [new LabelSelection (previewRow.Item, 1)]
        : rows.Where (x => x.Selected).Select (x => new LabelSelection (x.Item, x.Copies)).ToArray ();
      var batch = LabelBatch.Create (selections);
      var format = Format ();
      if (PrinterBox.SelectedItem is not string printer)
        throw new InvalidDataException ("Selecciona una impresora instalada en Windows.");
      foreach (var selection in batch.Selections)
        LabelRenderer.Draw (selection.Item, format, 203);
      preferences.Printer = printer;
      // The format is saved for the printer before sending, so the last format used is what loads
      // next time.
      preferences.Formats [printer] = format;
      preferences.Save (root);
      printing = true;
      StatusText.Text = "Preparando " + batch.Count + " etiquetas para " + printer + "…";
      try {
        // MarkPrintSubmitted runs only after submitPrint returns, so a failed submission leaves
        // whatever BeginPrint recorded unmarked. RefreshControls then shows the review button when
        // the store reports it.
        Guid id = await submitPrint (printer, batch, format, () => store.BeginPrint (printer, batch));
        store.MarkPrintSubmitted (id);
        if (!test) {
          var sent = cart.ToArray ();
          cart.Clear ();
          foreach (var row in sent) {
            row.Selected = false;
            row.Copies = 1;
          }
          SearchBox.Clear ();
          UpdateCounts ();
        }
        submitted = true;
        StatusText.Text = batch.Count + " etiquetas enviadas a Windows. Comprueba la salida en papel antes de repetir el lote.";
      } finally { printing = false; }
    });
    if (submitted && !closed) SearchBox.Focus ();
  }

  /// <summary>
  /// Acknowledges the review only after the user answers Yes; RefreshControls then hides the button
  /// if the store no longer needs review.
  /// </summary>
  void ReviewClick (object sender, RoutedEventArgs e) {
    if (MessageBox.Show (this,
      "El envío anterior pudo haber llegado a la impresora. Revisa la cola de Windows y las etiquetas que salieron. ¿Ya lo revisaste? No se repetirá automáticamente.",
      "Revisar impresión", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
      return;
    try {
      store?.AcknowledgePrintReview ();
      RefreshControls ();
    }
    catch (Exception ex) { ShowError (ex); }
  }

  /// <summary>
  /// Keeps busy set for the whole action and swallows cancellation caused by closing. Other errors
  /// are shown unless the window closed. A CatalogApiException while the workspace is visible and
  /// the client is no longer authenticated returns to login. Afterwards focus goes to the user box,
  /// or to the PIN box if a user is filled in.
  /// </summary>
  async Task RunAsync (Func<Task> action) {
    busy = true;
    RefreshControls ();
    try { await action (); } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { } catch (Exception ex) {
      if (!closed) {
        if (WorkspacePanel.Visibility == Visibility.Visible &&
            client is not null && !client.IsAuthenticated && ex is CatalogApiException)
          ShowLogin ();
        ShowError (ex);
      }
    } finally {
      busy = false;
      if (!closed) {
        RefreshControls ();
        if (LoginPanel.Visibility == Visibility.Visible) {
          if (UserBox.Text.Length == 0)
            UserBox.Focus ();
          else
            PinBox.Focus ();
        }
      }
    }
  }

  void RefreshControls () {
    // Update buttons also depend on printing, and PresentPendingUpdate runs here so a waiting
    // update appears at the first idle refresh.
    DownloadUpdateButton.IsEnabled = DeferUpdateButton.IsEnabled = !busy && !printing;
    PresentPendingUpdate();
    LoginPanel.IsEnabled = CartList.IsEnabled = SettingsButton.IsEnabled = SessionButton.IsEnabled = SyncButton.IsEnabled = !busy;
    SettingsPanel.IsEnabled = !busy;
    SearchBox.IsEnabled = ProductsGrid.IsEnabled = PrinterBox.IsEnabled = WidthBox.IsEnabled = HeightBox.IsEnabled = MarginBox.IsEnabled = RotateBox.IsEnabled = PaperWidthBox.IsEnabled = TextOnWhiteBox.IsEnabled = !busy;
    // Print needs a catalog and a valid cart; a test print needs a catalog and a previewed row.
    PrintButton.IsEnabled = !busy && snapshot is not null && ValidCart;
    TestPrintButton.IsEnabled = !busy && snapshot is not null && previewRow is not null;
    // If reading PrintNeedsReview throws, both print buttons are disabled and Review is shown, so
    // no new print starts while that state is unknown.
    try { ReviewButton.Visibility = store?.PrintNeedsReview == true ? Visibility.Visible : Visibility.Collapsed; }
    catch (Exception ex) { ShowError (ex); PrintButton.IsEnabled = TestPrintButton.IsEnabled = false; ReviewButton.Visibility = Visibility.Visible; }
    ReviewButton.IsEnabled = !busy;
  }

  /// <summary>
  /// Only InvalidDataException and CatalogApiException messages are shown verbatim. Print queue
  /// errors, connection failures (including TaskCanceledException) and anything else are mapped to
  /// fixed messages.
  /// </summary>
  void ShowError (Exception ex) {
    StatusText.Text = ex is InvalidDataException or CatalogApiException
      ? ex.Message
      : ex is PrintQueueException
      ? "Windows rechazó la configuración de impresión. Revisa o actualiza el controlador y las medidas de la etiqueta. Si aparece un envío pendiente, revísalo antes de repetir."
      : ex is HttpRequestException or TaskCanceledException
      ? "No se pudo conectar. El último catálogo guardado se conserva; puedes usarlo para imprimir."
      : "No se pudo completar la operación. Revisa la configuración, el acceso a los archivos y la cola de impresión.";
  }
}
