/*
 * Drives the client's only window, from update check and license activation to scraping, browsing
 * results, SEO audits and export. On load it may download a verified update package and hand off
 * to an updater; otherwise it loads settings and the location catalog, and re-activates any stored
 * key. Only a successful activation replaces the locked activation view with the tabbed shell. The
 * scan tab turns keywords and locations into a plan preview (keywords × locations = jobs) that
 * gates the start button against the license, and a timer polls status until no job is pending or
 * running. The results filters form one CompanyQueryView, which paging, bulk delete, the SEO audit
 * and Excel export all reuse, while _license, _settings, _page and _totalPages are shared across
 * the handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using ZalteVio.Desktop.Services;
using ZalteVio.Shared;

namespace ZalteVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The one API client for the window. It has to be reconfigured with the current settings and
    /// hardware id each time _settings is replaced, which Window_Loaded, ActivateAsync and
    /// ChangeLicense_Click each do.
    /// </summary>
    private readonly TalvofenApiClient _api = new();
    /// <summary>
    /// Ticks every three seconds on the UI thread. StartScrape_Click starts it, and it stops on a
    /// manual stop, on a license change, or when a poll finds nothing pending or running.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Starts as a default instance and is replaced by ClientSettingsStore.Load when the window
    /// loads, by ActivateAsync, by SaveSettings_Click and by ChangeLicense_Click.
    /// </summary>
    private ClientSettings _settings = new();
    /// <summary>
    /// Begins with the catalog from the shared domain library, so the province list is usable
    /// before the API answers. LoadLocationsAsync replaces it only with a non-empty server catalog.
    /// </summary>
    private LocationCatalogResponse _locations = ZalteVio.Shared.Domain.Locations.GetCatalogResponse();
    /// <summary>
    /// Null until activation succeeds, and null again after a failure or a license change. While it
    /// is null, ValidateLicenseRequestLimits returns early, and the null-conditional limit checks
    /// in the preview and in GetSelectedMaxResultsPerQuery come out false, so no license limit
    /// applies.
    /// </summary>
    private LicenseActivationResponse? _license;
    /// <summary>
    /// Total from the last company list load. It is used only to word the footer during an Excel
    /// export.
    /// </summary>
    private int _lastCompanyTotal;
    /// <summary>
    /// Reentrancy guard for PollStatusAsync. An async tick can still be awaiting the API when the
    /// next tick fires, and this flag makes that second tick return at once.
    /// </summary>
    private bool _polling;
    private string _hwid = "";
    private List<SeoAuditDto> _seoRows = new();
    /// <summary>
    /// One-based page sent in BuildCompanyQuery. Filter changes, deletions and Apply reset it to 1.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Page count from the last load, kept at least 1 so the Next button stays disabled on an empty
    /// list.
    /// </summary>
    private int _totalPages = 1;

    public MainWindow()
    {
        InitializeComponent();

        // Shows the same version string that TryStartUpdateAsync sends to the update manifest
        // check.
        VersionText.Text = "Talvofen v" + GetCurrentVersion();
        // The timer only fires after Start, so subscribing here cannot trigger a poll before
        // activation.
        _pollTimer.Tick += async (_, _) => await PollStatusAsync();
    }

    /// <summary>
    /// The order matters here. The hardware id and settings must exist before Configure, and the
    /// activation view is shown before the update check so nothing is usable while an update may
    /// shut the app down. If TryStartUpdateAsync returns true, the app is already shutting down, so
    /// the rest of startup is skipped.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _hwid = HwidProvider.GetHwid();
        _settings = ClientSettingsStore.Load();
        _api.Configure(_settings, _hwid);

        // ActivateAsync reads the key from this box rather than from _settings, so the stored key
        // has to be placed here before the silent activation below.
        LicenseKeyBox.Password = _settings.LicenseKey;
        ShowActivationShell();
        if (await TryStartUpdateAsync()) return;
        // The static options have to be in place first, because UpdateLocationInputs and
        // UpdateSelectionSummary both return early when LocationModeBox has no selected mode.
        FillStaticOptions();
        await LoadLocationsAsync();
        UpdateLocationInputs();
        // Passing false re-validates a stored key without a dialog; a failure only shows in the
        // footer and the activation view.
        if (!string.IsNullOrWhiteSpace(_settings.LicenseKey))
        {
            await ActivateAsync(false);
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the SEO detail overlay only while it is visible. Any other key, or Escape
        // with the overlay closed, is left unhandled.
        if (e.Key == Key.Escape && SeoDetailOverlay.Visibility == Visibility.Visible)
        {
            SeoDetailOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Fills the combo boxes with Option&lt;T&gt; items, whose label is the displayed text and
    /// whose Value is read back by the builders. Setting SelectedIndex raises the SelectionChanged
    /// handlers while other controls may still be unset, which is why those handlers carry null and
    /// selection guards.
    /// </summary>
    private void FillStaticOptions()
    {
        LocationModeBox.ItemsSource = new List<Option<LocationMode>>
        {
            new("Tüm Türkiye (il + ilçeler)", LocationMode.AllProvinces),
            new("Seçili iller (il + ilçeler)", LocationMode.SelectedProvinces),
            new("Seçili ilçeler (il + ilçe)", LocationMode.SelectedDistricts),
            new("Özel lokasyonlar", LocationMode.CustomLocations)
        };
        LocationModeBox.SelectedIndex = 0;
        SetProvinceItems();

        // The default keywords go into both the scan form and the settings form, so the two start
        // the same.
        KeywordsBox.Text = _settings.DefaultKeywords;
        DefaultKeywordsBox.Text = _settings.DefaultKeywords;
        var maxResultOptions = new List<Option<int>>
        {
            new("20", 20),
            new("50", 50),
            new("100", 100),
            new("250", 250)
        };
        MaxResultsBox.ItemsSource = maxResultOptions;
        // Both combo boxes share one list of options. SelectResultLimit then picks the stored
        // default by value, and any default other than 20, 50, 100 or 250 falls back to the first
        // entry, 20.
        DefaultMaxResultsBox.ItemsSource = maxResultOptions;
        SelectResultLimit(MaxResultsBox, _settings.DefaultMaxResultsPerQuery);
        SelectResultLimit(DefaultMaxResultsBox, _settings.DefaultMaxResultsPerQuery);
        SeoLimitBox.ItemsSource = new List<Option<int>>
        {
            new("25", 25),
            new("50", 50),
            new("100", 100),
            new("250", 250)
        };
        // Index 1 is 50, which is also the limit BuildSeoAuditRequest uses when nothing is
        // selected.
        SeoLimitBox.SelectedIndex = 1;

        ContactFilterBox.ItemsSource = new List<Option<ContactFilter>>
        {
            new("Tümü", ContactFilter.All),
            new("Telefonu olanlar", ContactFilter.HasPhone),
            new("Websitesi olanlar", ContactFilter.HasWebsite),
            new("Telefon + website", ContactFilter.HasPhoneAndWebsite),
            new("Telefon var, website yok", ContactFilter.HasPhoneNoWebsite),
            new("Website var, telefon yok", ContactFilter.HasWebsiteNoPhone)
        };
        ContactFilterBox.SelectedIndex = 0;

        // The null value means no minimum rating. HasActiveCompanyFilters and
        // UpdateSeoFilterSummary treat a rating filter as active only when MinRating.HasValue.
        MinRatingBox.ItemsSource = new List<Option<double?>>
        {
            new("Tümü", null),
            new("3+", 3),
            new("3.5+", 3.5),
            new("4+", 4),
            new("4.5+", 4.5)
        };
        MinRatingBox.SelectedIndex = 0;

        // Single placeholder entries until LoadFilterOptionsAsync fetches the real values.
        // SelectedString maps the placeholder to an empty string, which means no filter.
        KeywordFilterBox.ItemsSource = new[] { "Tümü" };
        ProvinceFilterBox.ItemsSource = new[] { "Tümü" };
        DistrictFilterBox.ItemsSource = new[] { "Tümü" };
        KeywordFilterBox.SelectedIndex = 0;
        ProvinceFilterBox.SelectedIndex = 0;
        DistrictFilterBox.SelectedIndex = 0;
        // These buttons start disabled. Later UpdateStatus, LoadCompaniesAsync and
        // UpdateCompanySelectionState enable them from server state and grid selection.
        StopScrapeButton.IsEnabled = false;
        StopScrapeStatusButton.IsEnabled = false;
        DeleteSelectedButton.IsEnabled = false;
        ClearCompaniesButton.IsEnabled = false;
        UpdateSeoFilterSummary();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Any failure, whether from the network or an empty catalog, keeps the current catalog, so the
    /// bundled list stays in use. With a server catalog of, say, 2 provinces holding 3 and 5
    /// districts, the footer reports 2 provinces and 8 districts.
    /// </summary>
    private async Task LoadLocationsAsync()
    {
        try
        {
            var catalog = await _api.LocationsAsync();
            if (catalog.Provinces.Count > 0)
            {
                _locations = catalog;
                SetProvinceItems();
                SetFooter($"Lokasyon listesi hazır: {_locations.Provinces.Count:N0} il, {_locations.Provinces.Sum(p => p.Districts.Count):N0} ilçe.");
            }
        }
        catch
        {
            // The province list is rebuilt even on failure, so the UI always reflects whichever
            // catalog is current.
            SetProvinceItems();
        }
    }

    /// <summary>
    /// The province list holds plain name strings, and every other reader of
    /// ProvinceList.SelectedItems casts them to string. Replacing ItemsSource clears the selection,
    /// and UpdateDistrictList then rebuilds the districts and refreshes the summary.
    /// </summary>
    private void SetProvinceItems()
    {
        ProvinceList.ItemsSource = _locations.Provinces
            .Select(p => p.Name)
            .ToList();
        LocationCatalogText.Text = $"İller ({_locations.Provinces.Count:N0} il / {_locations.Provinces.Sum(p => p.Districts.Count):N0} ilçe)";
        UpdateDistrictList();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Manual activation shows an error dialog on failure; the startup path passes false instead.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        await ActivateAsync(true);
    }

    private async void LicenseKeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marks Enter as handled so it is not processed further, then activates with the dialog
        // shown on failure.
        e.Handled = true;
        await ActivateAsync(true);
    }

    /// <summary>
    /// Builds new settings from the trimmed key in the box while keeping the current keyword and
    /// result defaults. Both API rejection and transport errors land in one catch, which returns to
    /// the activation view. Settings are saved only after the server reports success, so a rejected
    /// key is not persisted, although it stays in memory.
    /// </summary>
    private async Task ActivateAsync(bool showDialog)
    {
        try
        {
            ActivateButton.IsEnabled = false;
            SetFooter(showDialog ? "Lisans doğrulanıyor..." : "Kayıtlı lisans doğrulanıyor...");

            _settings = new ClientSettings
            {
                LicenseKey = LicenseKeyBox.Password.Trim(),
                DefaultKeywords = _settings.DefaultKeywords,
                DefaultMaxResultsPerQuery = _settings.DefaultMaxResultsPerQuery
            };
            _api.Configure(_settings, _hwid);

            var activation = await _api.ActivateAsync();
            if (!activation.Success)
            {
                // Turning an unsuccessful response into an exception sends its server message
                // through the same failure path as network errors.
                throw new InvalidOperationException(activation.Message);
            }

            // Persisting happens after the success check and before the shell changes.
            ClientSettingsStore.Save(_settings);
            _license = activation;
            ShowApplicationShell();
            UpdateLicenseDisplay(activation);
            ConnectionStatusText.Text = activation.Customer + " aktif";
            ConnectionStatusText.Foreground = Brushes.DarkGreen;
            var expiryLocal = FormatLocalExpiry(activation.ExpiresUtc);
            LicenseExpiryText.Text = expiryLocal == null ? "Süresiz lisans" : "Bitiş: " + expiryLocal;
            LicensePlanText.Text = FormatLicensePlan(activation);
            SetFooter(expiryLocal == null ? "Lisans aktif." : $"Lisans aktif. Bitiş: {expiryLocal}");

            // These loads run one after another once the shell is visible. Filter options,
            // companies and the SEO catalog catch their own errors, but RefreshStatusAsync does
            // not, so a status failure here ends in the catch below and returns to the activation
            // view.
            await LoadFilterOptionsAsync();
            UpdateLicenseDisplay(activation);
            await RefreshStatusAsync();
            await LoadCompaniesAsync();
            await LoadSeoEngineCatalogAsync();
        }
        catch (Exception ex)
        {
            // On any failure the shell is locked again and _license is cleared, so the limit
            // checks go back to their no-license behaviour.
            ShowActivationShell();
            _license = null;
            ResetLicenseDisplay();
            ConnectionStatusText.Text = "Lisans/API hatası";
            ConnectionStatusText.Foreground = Brushes.Firebrick;
            LicenseExpiryText.Text = "Lisans aktif değil.";
            LicensePlanText.Text = "Plan yüklenemedi.";
            SetFooter(ex.Message);
            if (showDialog) MessageBox.Show(this, ex.Message, "Aktivasyon hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-enabled whether activation succeeded or failed.
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Validation runs before anything is sent. BuildScrapeRequest throws with a user-facing
    /// message, which the catch shows in a dialog. The preview is built separately, only for the
    /// counts in the confirmation.
    /// </summary>
    private async void StartScrape_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StartScrapeButton.IsEnabled = false;
            var request = BuildScrapeRequest();
            var plan = BuildScrapePlanPreview();
            // Plans of 500 jobs or more need a Yes. For example, 5 keywords × 100 locations = 500
            // jobs triggers the dialog, while 499 does not.
            if (plan.JobCount >= 500)
            {
                var confirm = MessageBox.Show(
                    this,
                    $"{plan.KeywordCount:N0} sektör x {plan.LocationCount:N0} lokasyon = {plan.JobCount:N0} sorgu kuyruğa alınacak.\n" +
                    $"Teorik üst sınır {plan.EstimatedMaxCompanies:N0} firma kaydı.\n\n" +
                    "Başlatılsın mı?",
                    "Büyük tarama onayı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes)
                {
                    SetFooter("Tarama başlatılmadı.");
                    return;
                }
            }

            SetFooter("Job kuyruğu oluşturuluyor...");
            var result = await _api.StartScrapeAsync(request);
            // A start is counted locally against a capped trial, so the preview can block the next
            // start without a new activation call. For example, with MaxScrapeStarts 3 and 2 used,
            // this sets 3, and BuildScrapePlanPreview then reports that the allowance is used up.
            if (_license?.MaxScrapeStarts > 0)
            {
                _license = _license with { ScrapeStartsUsed = Math.Min(_license.MaxScrapeStarts, _license.ScrapeStartsUsed + 1) };
                LicensePlanText.Text = FormatLicensePlan(_license);
                UpdateLicenseDisplay(_license);
            }
            UpdateStatus(result.Status);
            SetFooter(result.Message);
            // Polling begins only after the server has accepted the request.
            _pollTimer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Başlatma hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            SetFooter(ex.Message);
        }
        finally
        {
            // The start button was disabled at the top. Recomputing the summary resets it from the
            // current preview's CanStart, whether the start succeeded, failed or was declined.
            UpdateSelectionSummary();
        }
    }

    private async void StopScrape_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both stop buttons are disabled while the request is in flight. On success, the
            // status refresh decides their state from the remaining pending and running jobs.
            StopScrapeButton.IsEnabled = false;
            StopScrapeStatusButton.IsEnabled = false;
            await _api.StopScrapeAsync();
            _pollTimer.Stop();
            await RefreshStatusAsync();
            SetFooter("Tarama durduruldu.");
        }
        catch (Exception ex)
        {
            // Both buttons are re-enabled after a failed stop so the user can try again.
            StopScrapeButton.IsEnabled = true;
            StopScrapeStatusButton.IsEnabled = true;
            MessageBox.Show(this, ex.Message, "Durdurma hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            SetFooter(ex.Message);
        }
    }

    private async void RefreshStatus_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            SetFooter(ex.Message);
        }
    }

    /// <summary>
    /// Lets exceptions escape. Each caller either catches them itself or relies on the surrounding
    /// catch, as ActivateAsync and StopScrape_Click do.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        var status = await _api.StatusAsync();
        UpdateStatus(status);
    }

    /// <summary>
    /// Skips a tick while a poll is in flight, or while MainTabs is disabled, which is the case
    /// whenever the activation view is showing. Once nothing is pending or running, it stops the
    /// timer, reloads filter options and the company list, and switches to the results tab only if
    /// any jobs exist.
    /// </summary>
    private async Task PollStatusAsync()
    {
        if (_polling || !MainTabs.IsEnabled) return;

        try
        {
            _polling = true;
            var status = await _api.StatusAsync();
            UpdateStatus(status);

            if (status.Pending == 0 && status.Running == 0)
            {
                _pollTimer.Stop();
                await LoadFilterOptionsAsync();
                await LoadCompaniesAsync();
                // With TotalJobs 0 nothing was ever queued, so the user stays on the current tab.
                if (status.TotalJobs > 0)
                {
                    SelectApplicationTab(1);
                    SetFooter("Tarama tamamlandı. Sonuçlar listelendi.");
                }
            }
        }
        catch (Exception ex)
        {
            SetFooter(ex.Message);
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>
    /// Copies the server counts into the dashboard and the running-jobs grid.
    /// </summary>
    private void UpdateStatus(ScrapeStatusResponse status)
    {
        PendingText.Text = status.Pending.ToString("N0");
        RunningText.Text = status.Running.ToString("N0");
        DoneText.Text = status.Done.ToString("N0");
        ErrorText.Text = status.Error.ToString("N0");
        CancelledText.Text = status.Cancelled.ToString("N0");
        CompanyCountText.Text = status.CompanyCount.ToString("N0");
        ScrapeProgressBar.Value = status.Progress;
        StatusSummaryText.Text = FormatStatusSummary(status);
        RunningJobsGrid.ItemsSource = status.RunningJobs;
        LicenseSummaryJobsText.Text = status.TotalJobs.ToString("N0");
        LicenseSummaryCompaniesText.Text = status.CompanyCount.ToString("N0");

        // The stop buttons are enabled exactly while at least one job is pending or running.
        var active = status.Pending > 0 || status.Running > 0;
        StopScrapeButton.IsEnabled = active;
        StopScrapeStatusButton.IsEnabled = active;
    }

    /// <summary>
    /// Checked can fire while the XAML is still loading, before MainTabs is assigned, hence the
    /// null check. Each navigation button's Tag holds its tab index as text; non-numeric or
    /// out-of-range tags are ignored.
    /// </summary>
    private void Navigate_Checked(object sender, RoutedEventArgs e)
    {
        if (MainTabs == null || sender is not FrameworkElement { Tag: var tag })
        {
            return;
        }

        if (int.TryParse(tag?.ToString(), out var index) && index >= 0 && index < MainTabs.Items.Count)
        {
            MainTabs.SelectedIndex = index;
        }
    }

    /// <summary>
    /// Collects every input whatever the mode and lets the server pick what applies. Only the list
    /// that the chosen mode needs is required to be non-empty; AllProvinces needs no selection.
    /// License limits are checked last, after the form itself is valid.
    /// </summary>
    private ScrapeStartRequest BuildScrapeRequest()
    {
        var keywords = SplitInput(KeywordsBox.Text);
        if (keywords.Count == 0) throw new InvalidOperationException("En az bir arama girin.");

        var mode = ((Option<LocationMode>)LocationModeBox.SelectedItem).Value;
        var selectedProvinces = ProvinceList.SelectedItems.Cast<string>().ToList();
        var districts = DistrictList.SelectedItems.Cast<DistrictOption>()
            .Select(d => new DistrictSelection(d.Province, d.Name))
            .ToList();
        var custom = SplitInput(CustomLocationsBox.Text);
        var maxResultsPerQuery = GetSelectedMaxResultsPerQuery();

        if (mode == LocationMode.SelectedProvinces && selectedProvinces.Count == 0) throw new InvalidOperationException("En az bir il seçin.");
        if (mode == LocationMode.SelectedDistricts && districts.Count == 0) throw new InvalidOperationException("En az bir ilçe seçin.");
        if (mode == LocationMode.CustomLocations && custom.Count == 0) throw new InvalidOperationException("En az bir özel lokasyon girin.");
        // The same limits as the preview's, enforced by throwing, so a start is refused even if
        // the button was enabled from a stale preview.
        ValidateLicenseRequestLimits(mode, keywords, selectedProvinces, districts, custom);

        return new ScrapeStartRequest
        {
            Keywords = keywords,
            LocationMode = mode,
            Provinces = selectedProvinces,
            Districts = districts,
            CustomLocations = custom,
            MaxResultsPerQuery = maxResultsPerQuery
        };
    }

    /// <summary>
    /// Counts keywords, locations and jobs the way ValidateLicenseRequestLimits does, but returns
    /// flags and text instead of throwing. The checks run in order and the first failure decides
    /// the message. For example, 2 keywords with 3 selected provinces holding 10 districts give 13
    /// locations, 26 jobs, and at 50 results per query an upper estimate of 1,300 records.
    /// </summary>
    private ScrapePlanPreview BuildScrapePlanPreview()
    {
        if (LocationModeBox.SelectedItem is not Option<LocationMode> selectedMode)
        {
            // Shown while the mode combo box has not been filled yet; CanStart is false and every
            // count is zero.
            return new ScrapePlanPreview(0, 0, 0, GetSelectedMaxResultsPerQuery(), 0, false, "Lokasyon modu yükleniyor.", "");
        }

        var keywords = SplitInput(KeywordsBox.Text);
        var locationCount = selectedMode.Value switch
        {
            LocationMode.AllProvinces => CountAllProvinceAndDistrictLocations(),
            LocationMode.SelectedProvinces => CountProvinceAndDistrictLocationsForSelectedProvinces(),
            LocationMode.SelectedDistricts => CountProvinceAndDistrictLocationsForSelectedDistricts(DistrictList.SelectedItems.Cast<DistrictOption>()
                .Select(d => new DistrictSelection(d.Province, d.Name))
                .ToList()),
            LocationMode.CustomLocations => SplitInput(CustomLocationsBox.Text).Count,
            _ => 0
        };
        var maxResultsPerQuery = GetSelectedMaxResultsPerQuery();
        // Jobs are the product of keywords and locations, so an empty side gives zero jobs.
        var jobs = Math.Max(0, keywords.Count * locationCount);
        var estimated = jobs * maxResultsPerQuery;
        var warning = "";
        var canStart = true;
        if (keywords.Count == 0)
        {
            canStart = false;
            warning = "Başlamak için en az bir sektör girin.";
        }
        else if (locationCount == 0)
        {
            canStart = false;
            warning = "Başlamak için en az bir lokasyon seçin.";
        }
        else if (_license?.MaxScrapeStarts > 0 && _license.ScrapeStartsUsed >= _license.MaxScrapeStarts)
        {
            canStart = false;
            warning = "Bu lisansın sorgu hakkı dolmuş.";
        }
        else if (_license?.MaxKeywords > 0 && keywords.Count > _license.MaxKeywords)
        {
            canStart = false;
            warning = $"Bu lisans en fazla {_license.MaxKeywords:N0} sektörle tarama başlatabilir.";
        }
        else if (_license?.MaxLocations > 0 && locationCount > _license.MaxLocations)
        {
            canStart = false;
            warning = $"Bu lisans en fazla {_license.MaxLocations:N0} lokasyonla tarama başlatabilir.";
        }
        else if (_license?.MaxJobs > 0 && jobs > _license.MaxJobs)
        {
            canStart = false;
            warning = $"Bu lisans en fazla {_license.MaxJobs:N0} toplam sorguyla tarama başlatabilir.";
        }
        else if (jobs >= 500)
        {
            warning = "Büyük tarama: başlatmadan önce onay alınacak.";
        }

        // With no warning, a text saying the plan fits the license limits is shown; otherwise the
        // warning itself.
        var limit = warning.Length == 0 ? "Plan lisans limitlerine uygun." : warning;
        return new ScrapePlanPreview(keywords.Count, locationCount, jobs, maxResultsPerQuery, estimated, canStart, limit, warning);
    }

    /// <summary>
    /// Server-side limits mirrored on the client: nothing is checked without a license, and a limit
    /// of zero or less is unlimited. The SelectedDistricts count uses the districts passed in
    /// rather than reading the list again, and the custom count uses the already split list.
    /// </summary>
    private void ValidateLicenseRequestLimits(LocationMode mode, IReadOnlyCollection<string> keywords, IReadOnlyCollection<string> selectedProvinces, IReadOnlyCollection<DistrictSelection> districts, IReadOnlyCollection<string> customLocations)
    {
        if (_license == null)
        {
            return;
        }

        if (_license.MaxScrapeStarts > 0 && _license.ScrapeStartsUsed >= _license.MaxScrapeStarts)
        {
            throw new InvalidOperationException("Deneme sorgu hakkı kullanılmış.");
        }

        if (_license.MaxKeywords > 0 && keywords.Count > _license.MaxKeywords)
        {
            throw new InvalidOperationException($"Bu lisans en fazla {_license.MaxKeywords} sektör ile tarama başlatabilir.");
        }

        // The location counting matches the preview's, so a plan the preview accepts also passes
        // here.
        var locationCount = mode switch
        {
            LocationMode.AllProvinces => CountAllProvinceAndDistrictLocations(),
            LocationMode.SelectedProvinces => CountProvinceAndDistrictLocationsForSelectedProvinces(),
            LocationMode.SelectedDistricts => CountProvinceAndDistrictLocationsForSelectedDistricts(districts),
            LocationMode.CustomLocations => customLocations.Count,
            _ => 0
        };

        if (_license.MaxLocations > 0 && locationCount > _license.MaxLocations)
        {
            throw new InvalidOperationException($"Bu lisans en fazla {_license.MaxLocations} lokasyon ile tarama başlatabilir.");
        }

        var jobs = Math.Max(0, keywords.Count * locationCount);
        if (_license.MaxJobs > 0 && jobs > _license.MaxJobs)
        {
            throw new InvalidOperationException($"Bu lisans en fazla {_license.MaxJobs} sorgu hakkı ile tarama başlatabilir.");
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims each entry, drops empty ones and removes
    /// case-insensitive duplicates, keeping the first spelling. For example, "Cafe, cafe;Bakery\n"
    /// becomes ["Cafe", "Bakery"]; null or blank input gives an empty list.
    /// </summary>
    private static List<string> SplitInput(string? input)
        => (input ?? "")
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// UpdateDistrictList ends in UpdateLocationInputs, so a mode change also updates which inputs
    /// are enabled and the summary.
    /// </summary>
    private void LocationMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateDistrictList();
    }

    private void ProvinceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDistrictList();
    }

    /// <summary>
    /// District selection changes only the counts, so just the summary is refreshed.
    /// </summary>
    private void DistrictList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectionSummary();
    }

    private void CustomLocations_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSelectionSummary();
    }

    private void KeywordsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSelectionSummary();
    }

    private void MaxResultsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectionSummary();
    }

    private void SelectAllProvinces_Click(object sender, RoutedEventArgs e)
    {
        SelectAllItems(ProvinceList);
    }

    private void ClearProvinces_Click(object sender, RoutedEventArgs e)
    {
        // Districts belong to provinces, so clearing provinces clears them too. UpdateDistrictList
        // then rebuilds an empty district list.
        ProvinceList.UnselectAll();
        DistrictList.UnselectAll();
        UpdateDistrictList();
    }

    private void SelectAllDistricts_Click(object sender, RoutedEventArgs e)
    {
        SelectAllItems(DistrictList);
    }

    private void ClearDistricts_Click(object sender, RoutedEventArgs e)
    {
        DistrictList.UnselectAll();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Puts the scan form back to the saved defaults and the first location mode; results and
    /// filters are left as they are.
    /// </summary>
    private void ResetScrapeForm_Click(object sender, RoutedEventArgs e)
    {
        KeywordsBox.Text = _settings.DefaultKeywords;
        LocationModeBox.SelectedIndex = 0;
        ProvinceList.UnselectAll();
        DistrictList.UnselectAll();
        CustomLocationsBox.Text = "";
        SelectResultLimit(MaxResultsBox, _settings.DefaultMaxResultsPerQuery);
        UpdateDistrictList();
        UpdateLocationInputs();
        SetFooter("Tarama formu sıfırlandı.");
    }

    /// <summary>
    /// Provinces are selectable in both the province and district modes, because districts are
    /// listed only for selected provinces. The district list is enabled only in district mode, and
    /// each select/clear button also needs items to act on.
    /// </summary>
    private void UpdateLocationInputs()
    {
        if (LocationModeBox.SelectedItem is not Option<LocationMode> mode)
        {
            return;
        }

        ProvinceList.IsEnabled = mode.Value is LocationMode.SelectedProvinces or LocationMode.SelectedDistricts;
        SelectAllProvincesButton.IsEnabled = ProvinceList.IsEnabled && ProvinceList.Items.Count > 0;
        ClearProvincesButton.IsEnabled = ProvinceList.IsEnabled && ProvinceList.Items.Count > 0;
        DistrictList.IsEnabled = mode.Value == LocationMode.SelectedDistricts;
        SelectAllDistrictsButton.IsEnabled = mode.Value == LocationMode.SelectedDistricts && DistrictList.Items.Count > 0;
        ClearDistrictsButton.IsEnabled = mode.Value == LocationMode.SelectedDistricts && DistrictList.Items.Count > 0;
        CustomLocationsBox.IsEnabled = mode.Value == LocationMode.CustomLocations;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Rebuilds the district list from the selected provinces, sorted by province and then name.
    /// Replacing ItemsSource drops the selection, so earlier choices are remembered first as
    /// case-insensitive "Province|Name" keys. In SelectedProvinces mode every district is selected,
    /// so the list shows what will be scanned; in other modes only the earlier choices that still
    /// exist are restored.
    /// </summary>
    private void UpdateDistrictList()
    {
        // A key such as "P|D" identifies a district across rebuilds, even though new
        // DistrictOption instances are created each time.
        var previous = DistrictList.SelectedItems.Cast<DistrictOption>().Select(d => $"{d.Province}|{d.Name}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mode = LocationModeBox.SelectedItem is Option<LocationMode> selectedMode
            ? selectedMode.Value
            : LocationMode.AllProvinces;
        var selected = ProvinceList.SelectedItems.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = _locations.Provinces
            .Where(p => selected.Contains(p.Name))
            .SelectMany(p => p.Districts.Select(d => new DistrictOption(p.Name, d.Name)))
            .OrderBy(d => d.Province)
            .ThenBy(d => d.Name)
            .ToList();
        DistrictList.ItemsSource = items;
        if (mode == LocationMode.SelectedProvinces)
        {
            SelectAllItems(DistrictList);
        }
        else
        {
            foreach (var item in items)
            {
                if (previous.Contains($"{item.Province}|{item.Name}"))
                {
                    DistrictList.SelectedItems.Add(item);
                }
            }
        }

        // Refreshes the enabled state, which in turn refreshes the summary and start button.
        UpdateLocationInputs();
    }

    /// <summary>
    /// Handlers call this from SelectionChanged and TextChanged, which can fire during
    /// InitializeComponent before every named element exists, hence the null guard list. It writes
    /// the selection text and the preview numbers, and colours the limit line as Danger when the
    /// plan cannot start, Warning at 500 or more jobs, and Success otherwise.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        if (LocationModeBox == null || ProvinceList == null || DistrictList == null || SelectionSummaryText == null || PlanSummaryText == null || PlanLimitText == null || DashboardKeywordCountText == null || DashboardLocationCountText == null || DashboardJobCountText == null || DashboardLeadUpperText == null || StartScrapeButton == null)
        {
            return;
        }

        if (LocationModeBox.SelectedItem is not Option<LocationMode> selectedMode)
        {
            return;
        }

        var provinceCount = ProvinceList.SelectedItems.Count;
        var districtCount = DistrictList.SelectedItems.Count;
        // The district-mode text says parent provinces are scanned too, which matches how
        // CountProvinceAndDistrictLocationsForSelectedDistricts counts them.
        SelectionSummaryText.Text = selectedMode.Value switch
        {
            LocationMode.AllProvinces => $"Tüm Türkiye hazır: {_locations.Provinces.Count:N0} il ve {_locations.Provinces.Sum(p => p.Districts.Count):N0} ilçe ayrı ayrı taranacak.",
            LocationMode.SelectedProvinces => provinceCount == 0
                ? "İl seçin. Tekirdağ ve İstanbul gibi birden fazla ili checkbox ile seçebilirsiniz."
                : $"{provinceCount:N0} il seçili. İl adları ve {CountDistrictsForSelectedProvinces():N0} ilçe ayrı ayrı taranacak.",
            LocationMode.SelectedDistricts => districtCount == 0
                ? "Önce il seçin, sonra taranacak ilçeleri işaretleyin."
                : $"{districtCount:N0} ilçe seçili. Bağlı olduğu {CountSelectedDistrictProvinces():N0} il de ayrıca taranacak.",
            LocationMode.CustomLocations => $"{SplitInput(CustomLocationsBox.Text).Count:N0} özel lokasyon girildi.",
            _ => ""
        };
        var preview = BuildScrapePlanPreview();
        DashboardKeywordCountText.Text = preview.KeywordCount.ToString("N0");
        DashboardLocationCountText.Text = preview.LocationCount.ToString("N0");
        DashboardJobCountText.Text = preview.JobCount.ToString("N0");
        DashboardLeadUpperText.Text = preview.EstimatedMaxCompanies.ToString("N0");
        PlanSummaryText.Text = $"{preview.KeywordCount:N0} sektör x {preview.LocationCount:N0} lokasyon = {preview.JobCount:N0} sorgu. Sorgu başı {preview.MaxResultsPerQuery:N0}, teorik üst sınır {preview.EstimatedMaxCompanies:N0} kayıt.";
        PlanLimitText.Text = preview.LimitText;
        PlanLimitText.Foreground = preview.CanStart
            ? (preview.JobCount >= 500 ? (Brush)FindResource("Warning") : (Brush)FindResource("Success"))
            : (Brush)FindResource("Danger");
        // The start button follows the preview alone; StartScrape_Click still re-validates
        // everything.
        StartScrapeButton.IsEnabled = preview.CanStart;
    }

    /// <summary>
    /// Every province and every district counts as its own location. For example, 2 provinces with
    /// 3 and 5 districts give 2 + 8 = 10.
    /// </summary>
    private int CountAllProvinceAndDistrictLocations()
    {
        return _locations.Provinces.Count + _locations.Provinces.Sum(p => p.Districts.Count);
    }

    /// <summary>
    /// Each selected province counts once plus once per district. Selected names not found in the
    /// catalog add nothing.
    /// </summary>
    private int CountProvinceAndDistrictLocationsForSelectedProvinces()
    {
        var selected = ProvinceList.SelectedItems.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _locations.Provinces
            .Where(p => selected.Contains(p.Name))
            .Sum(p => 1 + p.Districts.Count);
    }

    /// <summary>
    /// Each distinct non-blank parent province counts once, plus every district. For example, P1/A,
    /// P1/B and P2/C give 2 + 3 = 5 locations.
    /// </summary>
    private int CountProvinceAndDistrictLocationsForSelectedDistricts(IReadOnlyCollection<DistrictSelection> districts)
    {
        var provinceCount = districts
            .Select(d => d.Province)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return provinceCount + districts.Count;
    }

    /// <summary>
    /// Used only for the summary text. Unlike the location count above, it does not skip blank
    /// province names.
    /// </summary>
    private int CountSelectedDistrictProvinces()
    {
        return DistrictList.SelectedItems.Cast<DistrictOption>()
            .Select(d => d.Province)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    private int CountDistrictsForSelectedProvinces()
    {
        var selected = ProvinceList.SelectedItems.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _locations.Provinces
            .Where(p => selected.Contains(p.Name))
            .Sum(p => p.Districts.Count);
    }

    /// <summary>
    /// Adds only the items not yet selected. Each addition raises SelectionChanged, so the summary
    /// is recomputed once per item.
    /// </summary>
    private static void SelectAllItems(ListBox listBox)
    {
        foreach (var item in listBox.Items)
        {
            if (!listBox.SelectedItems.Contains(item))
            {
                listBox.SelectedItems.Add(item);
            }
        }
    }

    private async void ApplyFilters_Click(object sender, RoutedEventArgs e)
    {
        // New filters start from page 1, because the old page number may not exist in the filtered
        // result.
        _page = 1;
        await LoadCompaniesAsync();
        UpdateSeoFilterSummary();
    }

    /// <summary>
    /// Sets every filter back to its placeholder or first option, then reloads from page 1.
    /// </summary>
    private async void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        SearchFilterBox.Text = "";
        KeywordFilterBox.SelectedIndex = 0;
        ProvinceFilterBox.SelectedIndex = 0;
        DistrictFilterBox.SelectedIndex = 0;
        ContactFilterBox.SelectedIndex = 0;
        MinRatingBox.SelectedIndex = 0;
        _page = 1;
        await LoadCompaniesAsync();
        UpdateSeoFilterSummary();
    }

    /// <summary>
    /// Deletes the distinct ids of the selected rows one API call at a time and adds up the counts
    /// returned. After success it reloads filter options, page 1 and the status, because the totals
    /// and the available values may have changed. An exception ends the loop, skips the reload and
    /// re-enables the button.
    /// </summary>
    private async void DeleteSelectedCompanies_Click(object sender, RoutedEventArgs e)
    {
        var ids = CompaniesGrid.SelectedItems.Cast<CompanyDto>()
            .Select(c => c.Id)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "Silmek için tablodan en az bir kayıt seçin.", "Kayıt sil", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(this, $"{ids.Count:N0} seçili kayıt kalıcı olarak silinecek.", "Kayıt sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            DeleteSelectedButton.IsEnabled = false;
            SetFooter("Seçili kayıtlar siliniyor...");
            var deleted = 0;
            foreach (var id in ids)
            {
                deleted += await _api.DeleteCompanyAsync(id);
            }

            _page = 1;
            await LoadFilterOptionsAsync();
            await LoadCompaniesAsync();
            await RefreshStatusAsync();
            SetFooter($"{deleted:N0} kayıt silindi.");
        }
        catch (Exception ex)
        {
            DeleteSelectedButton.IsEnabled = true;
            MessageBox.Show(this, ex.Message, "Silme hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            SetFooter(ex.Message);
        }
    }

    private async void ClearCompanies_Click(object sender, RoutedEventArgs e)
    {
        // The delete uses the current filters with the page forced to 1. HasActiveCompanyFilters
        // picks the warning, so the user can tell a filtered delete from deleting everything.
        var query = BuildCompanyQuery() with { Page = 1 };
        var message = HasActiveCompanyFilters(query)
            ? "Aktif filtreye uyan tüm kayıtlar kalıcı olarak silinecek."
            : "Tüm firma listesi kalıcı olarak silinecek.";
        var confirm = MessageBox.Show(this, message, "Listeyi temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ClearCompaniesButton.IsEnabled = false;
            SetFooter("Liste temizleniyor...");
            var deleted = await _api.DeleteCompaniesAsync(query);
            _page = 1;
            await LoadFilterOptionsAsync();
            await LoadCompaniesAsync();
            await RefreshStatusAsync();
            SetFooter($"{deleted:N0} kayıt silindi.");
        }
        catch (Exception ex)
        {
            // On success the button is not re-enabled here; LoadCompaniesAsync sets it from the
            // new total.
            ClearCompaniesButton.IsEnabled = true;
            MessageBox.Show(this, ex.Message, "Liste temizleme hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            SetFooter(ex.Message);
        }
    }

    /// <summary>
    /// The same fields that UpdateSeoFilterSummary lists; paging and sorting do not count.
    /// </summary>
    private static bool HasActiveCompanyFilters(CompanyQueryView query)
        => !string.IsNullOrWhiteSpace(query.Search)
           || !string.IsNullOrWhiteSpace(query.Keyword)
           || !string.IsNullOrWhiteSpace(query.Province)
           || !string.IsNullOrWhiteSpace(query.District)
           || query.Contact != ContactFilter.All
           || query.MinRating.HasValue;

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Lower bound for paging; the buttons are disabled at the edges as well.
        if (_page <= 1)
        {
            return;
        }

        _page--;
        await LoadCompaniesAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // _totalPages comes from the last load, so this stops at the last page the server
        // reported.
        if (_page >= _totalPages)
        {
            return;
        }

        _page++;
        await LoadCompaniesAsync();
    }

    /// <summary>
    /// Each filter combo box gets the placeholder first and then the server values, with the
    /// placeholder selected again. Any chosen keyword, province or district filter is therefore
    /// reset whenever this runs, after activation, polling completion or deletes. Errors only reach
    /// the footer.
    /// </summary>
    private async Task LoadFilterOptionsAsync()
    {
        try
        {
            var options = await _api.FilterOptionsAsync();
            KeywordFilterBox.ItemsSource = new[] { "Tümü" }.Concat(options.Keywords).ToList();
            ProvinceFilterBox.ItemsSource = new[] { "Tümü" }.Concat(options.Provinces).ToList();
            DistrictFilterBox.ItemsSource = new[] { "Tümü" }.Concat(options.Districts).ToList();
            KeywordFilterBox.SelectedIndex = 0;
            ProvinceFilterBox.SelectedIndex = 0;
            DistrictFilterBox.SelectedIndex = 0;
            UpdateSeoFilterSummary();
        }
        catch (Exception ex)
        {
            SetFooter(ex.Message);
        }
    }

    /// <summary>
    /// Loads one page for the current filters and _page, then refreshes the paging text and
    /// buttons, the empty state, the clear button, the selection state and the SEO filter text.
    /// With 0 records the page count is still 1, so the text reads page 1-1 and both paging buttons
    /// are disabled. Errors reach only the footer.
    /// </summary>
    private async Task LoadCompaniesAsync()
    {
        try
        {
            SetFooter("Liste yenileniyor...");
            var response = await _api.CompaniesAsync(BuildCompanyQuery());
            CompaniesGrid.ItemsSource = response.Data;
            _lastCompanyTotal = response.Pagination.Total;
            ResultsTotalHeroText.Text = response.Pagination.Total.ToString("N0");
            _totalPages = Math.Max(1, response.Pagination.Pages);
            PageInfoText.Text = $"{response.Pagination.Total:N0} kayıt / sayfa {_page:N0}-{_totalPages:N0}";
            PrevPageButton.IsEnabled = _page > 1;
            NextPageButton.IsEnabled = _page < _totalPages;
            CompaniesEmptyState.Visibility = response.Pagination.Total == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearCompaniesButton.IsEnabled = response.Pagination.Total > 0;
            UpdateCompanySelectionState();
            UpdateSeoFilterSummary();
            SetFooter("Hazır");
        }
        catch (Exception ex)
        {
            SetFooter(ex.Message);
        }
    }

    private void CompaniesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCompanySelectionState();
    }

    /// <summary>
    /// Guarded because the grid's SelectionChanged can fire before these elements are assigned. The
    /// delete button is enabled exactly when at least one row is selected.
    /// </summary>
    private void UpdateCompanySelectionState()
    {
        if (CompaniesGrid == null || DeleteSelectedButton == null || SelectedCompaniesText == null || ResultsSelectedHeroText == null)
        {
            return;
        }

        var count = CompaniesGrid.SelectedItems.Count;
        DeleteSelectedButton.IsEnabled = count > 0;
        ResultsSelectedHeroText.Text = count.ToString("N0");
        SelectedCompaniesText.Text = count == 0 ? "Seçim yok" : $"{count:N0} kayıt seçili";
    }

    private async void SearchFilterBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter applies the search like the Apply button does, starting again from page 1.
        e.Handled = true;
        _page = 1;
        await LoadCompaniesAsync();
        UpdateSeoFilterSummary();
    }

    private void CompaniesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when the double-click leaves no selected company.
        if (CompaniesGrid.SelectedItem is CompanyDto company)
        {
            OpenWebsite(company.Website);
        }
    }

    private void CopyCompanyPhone_Click(object sender, RoutedEventArgs e)
    {
        // The copy button sits inside a grid row, so its DataContext is that row's company.
        if (sender is not FrameworkElement { DataContext: CompanyDto company })
        {
            return;
        }

        CopyText(company.Phone, "Telefon");
    }

    private void OpenCompanyWebsite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CompanyDto company })
        {
            return;
        }

        OpenWebsite(company.Website);
    }

    private void GoToScan_Click(object sender, RoutedEventArgs e)
    {
        SelectApplicationTab(0);
    }

    /// <summary>
    /// Copies the trimmed value. A blank value only sets a footer message, so the clipboard is left
    /// untouched.
    /// </summary>
    private void CopyText(string? value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            SetFooter($"{label} bilgisi yok.");
            return;
        }

        Clipboard.SetText(value.Trim());
        SetFooter($"{label} kopyalandı.");
    }

    /// <summary>
    /// Opens the normalized address through the shell, which hands it to the system's default
    /// handler for the scheme. A failure to launch is shown in a dialog instead of escaping the
    /// click handler.
    /// </summary>
    private void OpenWebsite(string? website)
    {
        var url = NormalizeWebsiteUrl(website);
        if (url.Length == 0)
        {
            SetFooter("Web sitesi yok.");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            SetFooter("Web sitesi açıldı.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Web sitesi açılamadı", MessageBoxButton.OK, MessageBoxImage.Error);
            SetFooter(ex.Message);
        }
    }

    private static string NormalizeWebsiteUrl(string? website)
    {
        var value = (website ?? "").Trim();
        if (value.Length == 0)
        {
            return "";
        }

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + value;
        }

        return value;
    }

    /// <summary>
    /// The shared query for the list, deletes, export and SEO audit, with 50 rows per page sorted
    /// newest first by created_utc. The contact and rating casts need a selected Option in both
    /// combo boxes; FillStaticOptions selects index 0 in each before any caller runs.
    /// </summary>
    private CompanyQueryView BuildCompanyQuery() => new()
    {
        Search = SearchFilterBox.Text.Trim(),
        Keyword = SelectedString(KeywordFilterBox),
        Province = SelectedString(ProvinceFilterBox),
        District = SelectedString(DistrictFilterBox),
        Contact = ((Option<ContactFilter>)ContactFilterBox.SelectedItem).Value,
        MinRating = ((Option<double?>)MinRatingBox.SelectedItem).Value,
        Page = _page,
        PageSize = 50,
        SortBy = "created_utc",
        SortDirection = "DESC"
    };

    /// <summary>
    /// The placeholder entry, or no selection, becomes an empty string, which the query treats as
    /// no filter on that field.
    /// </summary>
    private static string SelectedString(ComboBox comboBox)
    {
        var value = comboBox.SelectedItem?.ToString() ?? "";
        return value == "Tümü" ? "" : value;
    }

    /// <summary>
    /// Sends the audit for the current result filters with an eight-minute timeout. The progress
    /// bar is indeterminate while it runs and is reset in finally. A new result replaces the rows,
    /// clears the selection and closes any open detail overlay, so the overlay never shows a row
    /// that is no longer listed.
    /// </summary>
    private async void RunSeoAudit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RunSeoAuditButton.IsEnabled = false;
            SeoProgressBar.IsIndeterminate = true;
            SeoStatusText.Text = "SEO fırsatları taranıyor...";
            SetFooter("SEO taraması çalışıyor...");

            var request = BuildSeoAuditRequest();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(8));
            var response = await _api.SeoAuditAsync(request, timeout.Token);
            _seoRows = response.Data;
            SeoGrid.ItemsSource = _seoRows;
            SeoGrid.SelectedItem = null;
            SeoDetailButton.IsEnabled = false;
            SeoDetailOverlay.Visibility = Visibility.Collapsed;
            UpdateSeoMetrics(response);

            var critical = response.Data.Sum(row => row.CriticalIssueCount);
            // Average is undefined for an empty list, so "-" is shown instead of calling Average,
            // which would throw.
            var average = response.Data.Count == 0 ? "-" : response.Data.Average(row => row.Score).ToString("0");
            SeoStatusText.Text = $"{response.Requested:N0} kayıt işlendi. {response.Audited:N0} website analiz edildi. Kritik eksik: {critical:N0}. Ortalama skor: {average}.";
            SetFooter("SEO taraması tamamlandı.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SEO tarama hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            SeoStatusText.Text = ex.Message;
            SetFooter(ex.Message);
        }
        finally
        {
            SeoProgressBar.IsIndeterminate = false;
            SeoProgressBar.Value = 0;
            RunSeoAuditButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Clears the results locally only; no API call is made. An empty response sets the metric
    /// texts back to their defaults.
    /// </summary>
    private void ClearSeoAudit_Click(object sender, RoutedEventArgs e)
    {
        _seoRows = new List<SeoAuditDto>();
        SeoGrid.ItemsSource = null;
        SeoDetailButton.IsEnabled = false;
        SeoDetailOverlay.Visibility = Visibility.Collapsed;
        SeoProgressBar.IsIndeterminate = false;
        SeoProgressBar.Value = 0;
        SeoStatusText.Text = "SEO sonuçları temizlendi.";
        UpdateSeoMetrics(new SeoAuditResponse());
        SetFooter("SEO sonuçları temizlendi.");
    }

    private void SeoGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Detail is available only while a row is selected.
        SeoDetailButton.IsEnabled = SeoGrid.SelectedItem is SeoAuditDto;
    }

    private void SeoGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowSelectedSeoDetail();
    }

    private void ShowSeoDetail_Click(object sender, RoutedEventArgs e)
    {
        ShowSelectedSeoDetail();
    }

    private void CloseSeoDetail_Click(object sender, RoutedEventArgs e)
    {
        SeoDetailOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Both the double-click and the detail button come here; with no row selected nothing opens.
    /// </summary>
    private void ShowSelectedSeoDetail()
    {
        if (SeoGrid.SelectedItem is not SeoAuditDto row)
        {
            return;
        }

        RenderSeoDetail(row);
        SeoDetailOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the detail overlay from one audit row. Without a website, the overall score and all
    /// five sub-scores show "-", so zero scores are not mistaken for measured results. Each signal
    /// group is one multi-line text of "label: value" lines joined by the platform newline.
    /// </summary>
    private void RenderSeoDetail(SeoAuditDto row)
    {
        SeoDetailNameText.Text = string.IsNullOrWhiteSpace(row.Name) ? "İşletme adı yok" : row.Name;
        SeoDetailWebsiteText.Text = string.IsNullOrWhiteSpace(row.Website) ? "Web sitesi bulunamadı" : row.Website;
        SeoDetailScoreText.Text = row.HasWebsite ? row.Score.ToString("N0") : "-";
        SeoDetailGradeText.Text = string.IsNullOrWhiteSpace(row.Grade) ? "Not yok" : $"Not {row.Grade}";
        SeoDetailOpportunityText.Text = $"{HumanizeOpportunity(row.Opportunity)} fırsat - {Blank(row.PrimaryOpportunity)}";
        SeoDetailStatusText.Text = Blank(row.Status);
        SeoDetailTechnicalText.Text = FormatScore(row.TechnicalScore, row.HasWebsite);
        SeoDetailContentText.Text = FormatScore(row.ContentScore, row.HasWebsite);
        SeoDetailLocalText.Text = FormatScore(row.LocalScore, row.HasWebsite);
        SeoDetailTrustText.Text = FormatScore(row.TrustScore, row.HasWebsite);
        SeoDetailPerformanceText.Text = FormatScore(row.PerformanceScore, row.HasWebsite);
        SeoDetailTitleText.Text = Blank(row.Title);
        SeoDetailMetaText.Text = Blank(row.MetaDescription);
        SeoDetailH1Text.Text = Blank(row.H1);
        SeoDetailCanonicalText.Text = Blank(row.CanonicalUrl);
        SeoDetailTechnologyText.Text = Blank(row.Technology);
        SeoDetailTechnicalSignalsText.Text = string.Join(Environment.NewLine, new[]
        {
            "HTTPS: " + Flag(row.IsHttps),
            "HTTP durumu: " + FormatHttpStatus(row.HttpStatusCode),
            "Canonical: " + Flag(row.HasCanonical),
            "Self canonical: " + Flag(row.HasSelfCanonical),
            "Viewport: " + Flag(row.HasViewport),
            "Lang attribute: " + Flag(row.HasLangAttribute),
            "Robots.txt: " + Flag(row.HasRobotsTxt),
            "Robots sitemap: " + Flag(row.RobotsMentionsSitemap),
            "Robots ana sayfayı engelliyor: " + Flag(row.RobotsBlocksHome),
            $"Sitemap: {Flag(row.HasSitemap)} ({row.SitemapUrlCount:N0} URL)",
            "Noindex: " + Flag(row.HasMetaRobotsNoIndex),
            "Nofollow: " + Flag(row.HasMetaRobotsNoFollow)
        });
        SeoDetailLocalSignalsText.Text = string.Join(Environment.NewLine, new[]
        {
            "Telefon sinyali: " + Flag(row.HasPhoneSignal),
            "Adres sinyali: " + Flag(row.HasAddressSignal),
            "İletişim sayfası: " + Flag(row.HasContactPage),
            "Google Maps linki: " + Flag(row.HasGoogleMapsLink),
            "WhatsApp linki: " + Flag(row.HasWhatsAppLink),
            "E-posta sinyali: " + Flag(row.HasEmailSignal)
        });
        SeoDetailContentSignalsText.Text = string.Join(Environment.NewLine, new[]
        {
            "Title: " + Flag(row.HasTitle),
            "Meta açıklama: " + Flag(row.HasMetaDescription),
            $"H1: {Flag(row.HasH1)} ({row.H1Count:N0})",
            $"H2: {row.H2Count:N0}",
            $"Kelime sayısı: {row.WordCount:N0}",
            $"Görsel: {row.ImageCount:N0}",
            $"Altsız görsel: {row.MissingAltImageCount:N0}"
        });
        SeoDetailAuthoritySignalsText.Text = string.Join(Environment.NewLine, new[]
        {
            $"Schema: {Flag(row.HasSchema)} ({row.SchemaCount:N0})",
            "Open Graph: " + Flag(row.HasOpenGraph),
            "Twitter Card: " + Flag(row.HasTwitterCard),
            $"Hreflang: {Flag(row.HasHreflang)} ({row.HreflangCount:N0})",
            "x-default hreflang: " + Flag(row.HasXDefaultHreflang),
            "Favicon: " + Flag(row.HasFavicon),
            "Sosyal link: " + Flag(row.HasSocialLinks)
        });
        SeoDetailPerformanceSignalsText.Text = string.Join(Environment.NewLine, new[]
        {
            "Yanıt süresi: " + FormatMilliseconds(row.ResponseTimeMs),
            "HTML boyutu: " + FormatKilobytes(row.HtmlSizeKb),
            $"Script: {row.ScriptCount:N0}",
            $"CSS: {row.StylesheetCount:N0}",
            $"İç link: {row.InternalLinkCount:N0}",
            $"Dış link: {row.ExternalLinkCount:N0}",
            "Cache policy: " + Flag(row.HasCachePolicy),
            "HSTS: " + Flag(row.HasHsts)
        });
        SeoDetailCriticalCountText.Text = $"{row.CriticalIssueCount:N0} kritik";
        SeoDetailCriticalIssuesText.Text = FormatIssueText(row.CriticalIssues, "Kritik eksik bulunmadı.");
        SeoDetailIssuesText.Text = FormatIssueText(row.Issues, "Belirgin eksik yok.");
        SeoDetailPrimaryOpportunityText.Text = Blank(row.PrimaryOpportunity);
        SeoDetailRecommendationsText.Text = FormatIssueText(row.Recommendations, "Satış aksiyonu gerektiren net bir öneri yok.");
    }

    /// <summary>
    /// Formats a sub-score, or "-" for a row without a website.
    /// </summary>
    private static string FormatScore(int score, bool hasWebsite)
    {
        return hasWebsite ? score.ToString("N0") : "-";
    }

    /// <summary>
    /// Trims non-blank text and shows "-" for null, empty or whitespace.
    /// </summary>
    private static string Blank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    private static string Flag(bool value)
    {
        return value ? "Var" : "Yok";
    }

    /// <summary>
    /// A status code of zero or less means no response was recorded and is shown as "-".
    /// </summary>
    private static string FormatHttpStatus(int statusCode)
    {
        return statusCode > 0 ? statusCode.ToString("N0") : "-";
    }

    private static string FormatMilliseconds(long milliseconds)
    {
        return milliseconds > 0 ? $"{milliseconds:N0} ms" : "-";
    }

    private static string FormatKilobytes(int kilobytes)
    {
        return kilobytes > 0 ? $"{kilobytes:N0} KB" : "-";
    }

    /// <summary>
    /// Matches trimmed, lower-cased codes, so " Yuksek " is shown with its display spelling, and a
    /// blank value shows "-". Unknown values are returned unchanged, without trimming.
    /// </summary>
    private static string HumanizeOpportunity(string opportunity)
    {
        return opportunity.Trim().ToLowerInvariant() switch
        {
            "yuksek" => "Yüksek",
            "orta" => "Orta",
            "dusuk" => "Düşük",
            "" => "-",
            _ => opportunity
        };
    }

    /// <summary>
    /// Splits on semicolons and shows the items as a dash list only when there is more than one.
    /// For example, "a; b" becomes two lines, "- a" and "- b", while "a;" has one item and is
    /// returned trimmed as "a;", semicolon included.
    /// </summary>
    private static string FormatIssueText(string? value, string emptyText)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return emptyText;
        }

        var items = value
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();

        if (items.Count > 1)
        {
            return string.Join(Environment.NewLine, items.Select(item => "- " + item));
        }

        return value.Trim();
    }

    /// <summary>
    /// A 12-second limit keeps this status line from waiting long. The result only changes this
    /// text, and any failure is reported here instead of failing activation.
    /// </summary>
    private async Task LoadSeoEngineCatalogAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var catalog = await _api.MinevoSeoCatalogAsync(timeout.Token);
            SeoEngineText.Text = catalog.Bundled
                ? $"{catalog.Engine} aktif: {catalog.SkillCount:N0} skill, {catalog.AgentCount:N0} agent, {catalog.ScriptCount:N0} script backend'e gömülü."
                : "Minevo SEO paketi backend'de bulunamadı.";
        }
        catch (Exception ex)
        {
            SeoEngineText.Text = "Minevo SEO paket durumu alınamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies the filter fields of the list query and leaves out paging and sorting, so the audit
    /// covers the same records as the filtered list, up to the chosen limit. The limit falls back
    /// to 50, the same as the combo box's default.
    /// </summary>
    private SeoAuditRequest BuildSeoAuditRequest()
    {
        var query = BuildCompanyQuery();
        var limit = SeoLimitBox.SelectedItem is Option<int> option ? option.Value : 50;
        return new SeoAuditRequest
        {
            Search = query.Search,
            Keyword = query.Keyword,
            Province = query.Province,
            District = query.District,
            Contact = query.Contact,
            MinRating = query.MinRating,
            Limit = limit,
            IncludeWithoutWebsite = SeoIncludeNoWebsiteBox.IsChecked == true
        };
    }

    private void UpdateSeoMetrics(SeoAuditResponse response)
    {
        var rows = response.Data;
        SeoAuditedText.Text = response.Audited.ToString("N0");
        // Counts rows whose opportunity code matches, ignoring case, the same code that
        // HumanizeOpportunity shows as high.
        SeoHighOpportunityText.Text = rows.Count(row => string.Equals(row.Opportunity, "Yuksek", StringComparison.OrdinalIgnoreCase)).ToString("N0");
        SeoNoWebsiteText.Text = response.WithoutWebsite.ToString("N0");
        SeoAverageScoreText.Text = rows.Count == 0 ? "-" : rows.Average(row => row.Score).ToString("0");
    }

    /// <summary>
    /// Returns early until every combo box has a selection, because BuildCompanyQuery casts the
    /// contact and rating items. The contact and rating parts use the combo labels through
    /// Option.ToString rather than the enum or number values.
    /// </summary>
    private void UpdateSeoFilterSummary()
    {
        if (KeywordFilterBox.SelectedItem == null
            || ProvinceFilterBox.SelectedItem == null
            || DistrictFilterBox.SelectedItem == null
            || ContactFilterBox.SelectedItem == null
            || MinRatingBox.SelectedItem == null)
        {
            return;
        }

        var query = BuildCompanyQuery();
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.Search)) parts.Add($"Arama: {query.Search}");
        if (!string.IsNullOrWhiteSpace(query.Keyword)) parts.Add($"Sektör: {query.Keyword}");
        if (!string.IsNullOrWhiteSpace(query.Province)) parts.Add($"İl: {query.Province}");
        if (!string.IsNullOrWhiteSpace(query.District)) parts.Add($"İlçe: {query.District}");
        if (query.Contact != ContactFilter.All) parts.Add($"İletişim: {ContactFilterBox.SelectedItem}");
        if (query.MinRating.HasValue) parts.Add($"Puan: {MinRatingBox.SelectedItem}");

        SeoFilterSummaryText.Text = parts.Count == 0
            ? "Tüm sonuçlar SEO fırsatı için taranacak."
            : $"Aktif filtre: {string.Join(" / ", parts)}";
    }

    /// <summary>
    /// Asks for a file first, so a cancelled dialog makes no API call. The proposed name carries a
    /// local timestamp down to the second. The export uses the current query, and the returned
    /// bytes are written as they are.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel dosyası (*.xlsx)|*.xlsx",
                FileName = $"firma_listesi_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            if (dialog.ShowDialog(this) != true)
            {
                SetFooter("Excel aktarımı iptal edildi.");
                return;
            }

            ExportButton.IsEnabled = false;
            SetFooter(_lastCompanyTotal > 0 ? $"{_lastCompanyTotal:N0} kayıt için Excel hazırlanıyor..." : "Excel hazırlanıyor...");
            var bytes = await _api.ExportAsync(BuildCompanyQuery());
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            SetFooter("Excel kaydedildi: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            SetFooter(ex.Message);
        }
        finally
        {
            ExportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true only once the updater has been launched and shutdown requested; Window_Loaded
    /// then stops. Any failure, including a timeout, a download error or a hash mismatch, hides the
    /// view and returns false, so startup continues. The 12-second timeout covers only the manifest
    /// check, not the download.
    /// </summary>
    private async Task<bool> TryStartUpdateAsync()
    {
        try
        {
            ShowUpdateView("Güncelleme kontrol ediliyor", "Yeni sürüm var mı bakılıyor.", 4);
            using var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var manifest = await _api.DesktopUpdateManifestAsync(GetCurrentVersion(), checkTimeout.Token);
            if (!manifest.UpdateAvailable)
            {
                HideUpdateView();
                SetFooter("Hazır");
                return false;
            }

            // An update without a package URL is treated like no update, so startup continues.
            if (string.IsNullOrWhiteSpace(manifest.PackageUrl))
            {
                HideUpdateView();
                SetFooter("Güncelleme paketi hazırlanıyor.");
                return false;
            }

            ShowUpdateView("Yeni sürüm indiriliyor: " + manifest.Version, FormatUpdateSize(manifest.SizeBytes), 8);
            var packagePath = await DownloadUpdatePackageAsync(manifest);
            ShowUpdateView("Güncelleme doğrulanıyor", "Paket kontrol ediliyor.", 96);
            // Short pauses keep each stage on screen before the updater starts and the app shuts
            // down.
            await Task.Delay(350);
            ShowUpdateView("Güncelleme uygulanıyor", "Uygulama kapanıp yeni sürümle açılacak.", 100);
            await Task.Delay(750);
            LaunchUpdater(packagePath);
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            HideUpdateView();
            SetFooter("Güncelleme kontrolü geçildi: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Each attempt downloads into its own folder under the temp path, named by a new GUID, so
    /// earlier attempts cannot collide with it. The Progress&lt;double&gt; is created on the UI
    /// thread, so its callback runs there and can update the view. The hash is checked before the
    /// path is returned, so a package that fails verification is never passed to LaunchUpdater.
    /// </summary>
    private async Task<string> DownloadUpdatePackageAsync(DesktopUpdateManifestResponse manifest)
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), "ZalteVioUpdate", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        var packagePath = Path.Combine(tempRoot, "ZalteVio.Desktop.zip");
        var progress = new Progress<double>(value =>
        {
            var percent = Math.Clamp(value, 0, 100);
            ShowUpdateView(
                "Yeni sürüm indiriliyor: " + manifest.Version,
                $"{percent:0}% tamamlandı",
                percent);
        });
        await _api.DownloadFileAsync(manifest.PackageUrl!, packagePath, progress);
        VerifyPackageHash(packagePath, manifest.Sha256);
        return packagePath;
    }

    /// <summary>
    /// Clamps progress to 0–100; the percent text reads back the clamped value.
    /// </summary>
    private void ShowUpdateView(string title, string status, double progress)
    {
        UpdateView.Visibility = Visibility.Visible;
        UpdateTitleText.Text = title;
        UpdateStatusText.Text = status;
        UpdateProgressBar.Value = Math.Clamp(progress, 0, 100);
        UpdatePercentText.Text = $"{UpdateProgressBar.Value:0}%";
        SetFooter(status);
    }

    private void HideUpdateView()
    {
        UpdateView.Visibility = Visibility.Collapsed;
        UpdateProgressBar.Value = 0;
        UpdatePercentText.Text = "0%";
    }

    /// <summary>
    /// Divides by 1024 twice. For example, 5,242,880 bytes is shown as "5.0 MB", and zero or a
    /// negative size shows a preparing message.
    /// </summary>
    private static string FormatUpdateSize(long sizeBytes)
    {
        if (sizeBytes <= 0)
        {
            return "Yeni sürüm indirilmeye hazırlanıyor.";
        }

        var mb = sizeBytes / 1024.0 / 1024.0;
        return $"{mb:0.0} MB güncelleme paketi indirilecek.";
    }

    /// <summary>
    /// A missing expected hash is treated as a failure. The file's SHA-256 becomes lower-case hex
    /// and is compared, ignoring case, with the trimmed expected value; any difference throws.
    /// </summary>
    private static void VerifyPackageHash(string packagePath, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            throw new InvalidOperationException("Güncelleme doğrulanamadı.");
        }

        using var stream = File.OpenRead(packagePath);
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Güncelleme doğrulanamadı.");
        }
    }

    /// <summary>
    /// The updater must ship next to the running app. It is copied into the update folder and run
    /// from there, outside currentRoot, the folder it receives as its target. It gets this process
    /// id, the package, the target folder and the exe name to restart, and runs without a window.
    /// </summary>
    private static void LaunchUpdater(string packagePath)
    {
        var updateRoot = Path.GetDirectoryName(packagePath)
            ?? throw new InvalidOperationException("Güncelleme klasörü hazırlanamadı.");
        // Trailing separators are trimmed because a backslash right before the closing quote added
        // by Quote would escape that quote under Windows argument parsing.
        var currentRoot = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var updaterSource = Path.Combine(currentRoot, "ZalteVio.Updater.exe");
        if (!File.Exists(updaterSource))
        {
            throw new InvalidOperationException("Updater dosyası bulunamadı. Güncel kurulum paketi bir kez indirilmeli.");
        }

        var updaterPath = Path.Combine(updateRoot, "ZalteVio.Updater.exe");
        File.Copy(updaterSource, updaterPath, overwrite: true);

        var processPath = Environment.ProcessPath;
        // Falls back to the default exe name when the process path is unknown or has no file name.
        var exeName = processPath == null ? "ZalteVio.Desktop.exe" : Path.GetFileName(processPath);
        if (string.IsNullOrWhiteSpace(exeName))
        {
            exeName = "ZalteVio.Desktop.exe";
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = updaterPath,
            Arguments = $"--pid {Environment.ProcessId} --zip {Quote(packagePath)} --target {Quote(currentRoot)} --exe {Quote(exeName)}",
            WorkingDirectory = updateRoot,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// Prefers the informational version without its "+" metadata, so "2.3.1+abc" gives "2.3.1".
    /// Otherwise it uses the first three parts of the assembly version, and "1.0.0" when neither
    /// exists.
    /// </summary>
    private static string GetCurrentVersion()
    {
        var assembly = typeof(MainWindow).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = string.IsNullOrWhiteSpace(informational)
            ? assembly.GetName().Version?.ToString(3)
            : informational.Split('+', StringSplitOptions.TrimEntries)[0];
        return string.IsNullOrWhiteSpace(version) ? "1.0.0" : version;
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any embedded quote with a backslash.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Also mirrors the footer text into the activation view while it is visible, because the
    /// footer belongs to the hidden shell.
    /// </summary>
    private void SetFooter(string text)
    {
        FooterStatusText.Text = text;
        if (ActivationView.Visibility == Visibility.Visible)
        {
            ActivationStatusText.Text = text;
        }
    }

    private void ShowActivationShell()
    {
        ActivationView.Visibility = Visibility.Visible;
        AppShell.Visibility = Visibility.Collapsed;
        // Disabling MainTabs also pauses PollStatusAsync, which checks IsEnabled.
        MainTabs.IsEnabled = false;
    }

    private void ShowApplicationShell()
    {
        ActivationView.Visibility = Visibility.Collapsed;
        AppShell.Visibility = Visibility.Visible;
        MainTabs.IsEnabled = true;
        SelectDefaultApplicationTab();
    }

    /// <summary>
    /// Selects the scan tab now and again once the dispatcher reaches Loaded priority, so the shell
    /// ends on the scan tab after the layout work queued by showing it.
    /// </summary>
    private void SelectDefaultApplicationTab()
    {
        SelectApplicationTab(0);
        Dispatcher.BeginInvoke(new Action(() => SelectApplicationTab(0)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Keeps the navigation buttons in step with the tabs by checking the matching button for
    /// indices 0 to 4. That raises Navigate_Checked, which sets the same index again. Indices
    /// outside the tab range are ignored.
    /// </summary>
    private void SelectApplicationTab(int index)
    {
        if (MainTabs == null || index < 0 || index >= MainTabs.Items.Count)
        {
            return;
        }

        MainTabs.SelectedIndex = index;
        switch (index)
        {
            case 0:
                ScanNavButton.IsChecked = true;
                break;
            case 1:
                ResultsNavButton.IsChecked = true;
                break;
            case 2:
                SeoNavButton.IsChecked = true;
                break;
            case 3:
                LicenseNavButton.IsChecked = true;
                break;
            case 4:
                SettingsNavButton.IsChecked = true;
                break;
        }
    }

    /// <summary>
    /// Stops polling and saves a fresh ClientSettings, which drops the stored key and also resets
    /// the keyword and result defaults. The client is reconfigured with those empty settings before
    /// the activation view returns.
    /// </summary>
    private void ChangeLicense_Click(object sender, RoutedEventArgs e)
    {
        _pollTimer.Stop();
        _license = null;
        _settings = new ClientSettings();
        ClientSettingsStore.Save(_settings);
        _api.Configure(_settings, _hwid);
        LicenseKeyBox.Password = "";
        ResetLicenseDisplay();
        ShowActivationShell();
        SetFooter("Yeni lisans kodunu girin.");
    }

    /// <summary>
    /// Fills the header and the license page from one activation. The usage bar is hidden when
    /// starts are unlimited. It ends by recomputing the plan preview so the new limits take effect
    /// at once.
    /// </summary>
    private void UpdateLicenseDisplay(LicenseActivationResponse activation)
    {
        var expiryLocal = FormatLocalExpiry(activation.ExpiresUtc);
        var expiryText = expiryLocal == null ? "Süresiz lisans" : "Bitiş: " + expiryLocal;
        var planLabel = FormatPlanTitle(activation.Plan);
        ConnectionStatusText.Text = activation.Customer + " aktif";
        ConnectionStatusText.Foreground = (Brush)FindResource("Success");
        LicenseExpiryText.Text = expiryText;
        LicensePlanText.Text = FormatLicensePlan(activation);
        LicensePageCustomerText.Text = activation.Customer;
        LicensePagePlanTitleText.Text = planLabel;
        LicensePageExpiryText.Text = expiryLocal ?? "Süresiz";
        LicensePageResultLimitText.Text = FormatLimit(activation.MaxResultsPerQuery, "sonuç");
        LicensePageKeywordLimitText.Text = FormatLimit(activation.MaxKeywords, "sektör");
        LicensePageLocationLimitText.Text = FormatLimit(activation.MaxLocations, "lokasyon");
        LicensePageJobLimitText.Text = FormatLimit(activation.MaxJobs, "sorgu");
        LicensePageUsageText.Text = FormatLicenseUsage(activation);
        LicenseUsageBar.Visibility = activation.MaxScrapeStarts <= 0 ? Visibility.Collapsed : Visibility.Visible;
        LicenseUsageBar.Value = CalculateLicenseUsage(activation);
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Shows placeholders and an empty usage bar, then re-runs the preview, which now sees no
    /// license.
    /// </summary>
    private void ResetLicenseDisplay()
    {
        LicensePageCustomerText.Text = "-";
        LicensePagePlanTitleText.Text = "Plan yüklenemedi";
        LicensePageExpiryText.Text = "-";
        LicensePageResultLimitText.Text = "-";
        LicensePageKeywordLimitText.Text = "-";
        LicensePageLocationLimitText.Text = "-";
        LicensePageJobLimitText.Text = "-";
        LicensePageUsageText.Text = "-";
        LicenseUsageBar.Visibility = Visibility.Visible;
        LicenseUsageBar.Value = 0;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Plan names other than admin and trial, in any case, show as the standard plan.
    /// </summary>
    private static string FormatPlanTitle(string plan) => plan.ToLowerInvariant() switch
    {
        "admin" => "Admin Plan",
        "trial" => "Deneme Planı",
        _ => "Standart Plan"
    };

    /// <summary>
    /// Shows remaining starts, never below zero. For example, a maximum of 5 with 2 used gives 3.
    /// </summary>
    private static string FormatLicenseUsage(LicenseActivationResponse activation)
    {
        if (activation.MaxScrapeStarts <= 0)
        {
            return "Sınırsız kullanım";
        }

        var remaining = Math.Max(0, activation.MaxScrapeStarts - activation.ScrapeStartsUsed);
        return $"{remaining:N0} sorgu kaldı";
    }

    /// <summary>
    /// Percentage of starts used, clamped to 0–100. For example, 2 of 5 gives 40; unlimited gives
    /// 0.
    /// </summary>
    private static double CalculateLicenseUsage(LicenseActivationResponse activation)
    {
        if (activation.MaxScrapeStarts <= 0)
        {
            return 0;
        }

        return Math.Clamp((double)activation.ScrapeStartsUsed / activation.MaxScrapeStarts * 100, 0, 100);
    }

    /// <summary>
    /// Requires at least one keyword after splitting but stores the trimmed raw text, so its
    /// separators are kept. A missing selection stores 100. The new defaults are pushed into the
    /// scan form and the preview is refreshed.
    /// </summary>
    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var keywords = DefaultKeywordsBox.Text.Trim();
        if (SplitInput(keywords).Count == 0)
        {
            MessageBox.Show(this, "Varsayılan sektör için en az bir değer girin.", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var maxResults = DefaultMaxResultsBox.SelectedItem is Option<int> option
            ? option.Value
            : 100;
        _settings = _settings with
        {
            DefaultKeywords = keywords,
            DefaultMaxResultsPerQuery = maxResults
        };
        ClientSettingsStore.Save(_settings);
        KeywordsBox.Text = _settings.DefaultKeywords;
        SelectResultLimit(MaxResultsBox, _settings.DefaultMaxResultsPerQuery);
        SetFooter("Ayarlar kaydedildi.");
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Zero or less shows as unlimited; otherwise the number followed by its unit.
    /// </summary>
    private static string FormatLimit(int value, string unit)
    {
        return value <= 0 ? "Sınırsız" : $"{value:N0} {unit}";
    }

    /// <summary>
    /// Takes the selected value or the stored default, caps it at the license's per-query maximum,
    /// swaps zero or less for 100, and clamps to 1–250. For example, 250 with a license cap of 100
    /// gives 100, and no selection with a default of 0 gives 100.
    /// </summary>
    private int GetSelectedMaxResultsPerQuery()
    {
        var selected = MaxResultsBox.SelectedItem is Option<int> option
            ? option.Value
            : _settings.DefaultMaxResultsPerQuery;

        if (_license?.MaxResultsPerQuery > 0)
        {
            selected = Math.Min(selected, _license.MaxResultsPerQuery);
        }

        return Math.Clamp(selected <= 0 ? 100 : selected, 1, 250);
    }

    /// <summary>
    /// Selects the item with the matching value, or else the first item, or no selection for an
    /// empty box.
    /// </summary>
    private static void SelectResultLimit(ComboBox comboBox, int value)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is Option<int> option && option.Value == value)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Checked in order: no jobs, still active, any errors, any cancellations, then plain
    /// completion. A run with both errors and cancellations is reported by its error count.
    /// </summary>
    private static string FormatStatusSummary(ScrapeStatusResponse status)
    {
        if (status.TotalJobs == 0)
        {
            return "Henüz tarama başlatılmadı.";
        }

        if (status.Pending > 0 || status.Running > 0)
        {
            return $"Tarama devam ediyor: %{status.Progress:0.0} / {status.TotalJobs:N0} sorgu.";
        }

        if (status.Error > 0)
        {
            return $"Tarama tamamlandı, {status.Error:N0} sorguda hata var.";
        }

        if (status.Cancelled > 0)
        {
            return $"Tarama durduruldu. {status.Done:N0} sorgu tamamlandı, {status.Cancelled:N0} sorgu iptal edildi.";
        }

        return $"Tarama tamamlandı. {status.Done:N0} sorgu işlendi.";
    }

    /// <summary>
    /// Null means the license has no expiry, and callers show an unlimited text instead.
    /// </summary>
    private static string? FormatLocalExpiry(DateTimeOffset? expiresUtc)
        => expiresUtc?.LocalDateTime.ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Non-trial plans show the per-query result cap. Trials also show remaining starts, and 0
    /// remaining when there is no start limit; for example, a maximum of 3 with 1 used shows 2
    /// remaining.
    /// </summary>
    private static string FormatLicensePlan(LicenseActivationResponse activation)
    {
        if (!string.Equals(activation.Plan, "trial", StringComparison.OrdinalIgnoreCase))
        {
            var planName = string.Equals(activation.Plan, "admin", StringComparison.OrdinalIgnoreCase)
                ? "Admin plan"
                : "Standart plan";
            return $"{planName} / sorgu başı {activation.MaxResultsPerQuery:N0} sonuç";
        }

        var remaining = activation.MaxScrapeStarts <= 0
            ? 0
            : Math.Max(0, activation.MaxScrapeStarts - activation.ScrapeStartsUsed);
        return $"Deneme planı / kalan {remaining:N0} sorgu / {activation.MaxResultsPerQuery:N0} sonuç";
    }

    /// <summary>
    /// Pairs a display label with a value. The combo boxes show ToString, and
    /// UpdateSeoFilterSummary prints it for the contact and rating filters.
    /// </summary>
    private sealed record Option<T>(string Label, T Value)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// One district row; value equality compares province and name. The list shows it as "Province
    /// / Name".
    /// </summary>
    private sealed record DistrictOption(string Province, string Name)
    {
        public override string ToString() => $"{Province} / {Name}";
    }

    /// <summary>
    /// Result of BuildScrapePlanPreview. EstimatedMaxCompanies is JobCount × MaxResultsPerQuery,
    /// and LimitText is either the warning or the fits-the-limits text.
    /// </summary>
    private sealed record ScrapePlanPreview(
        int KeywordCount,
        int LocationCount,
        int JobCount,
        int MaxResultsPerQuery,
        int EstimatedMaxCompanies,
        bool CanStart,
        string LimitText,
        string WarningText);
}
