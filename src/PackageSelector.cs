/*
 * Binds the gadgets of a publishing tab panel, looked up by name, into a form for a package's
 * display name, ID, publisher, description, icon and version, plus signing for a new package or a
 * changelog for an update. The constructor prefills the fields from the project's prefab metadata
 * and moves the patch number up by one. ValidatePackage runs the local checks and then builds the
 * selected package from the fields, and SelectedPackageItem rewrites its version from the boxes
 * each time it is read. The publisher and package selection handlers fill the ID box, the package
 * combo and the version boxes, and raise OnPackageSelected. Warning and validation windows are
 * tracked one at a time in m_msgBox, and OnClose closes whichever one is open.
 */
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.User.Packaging;
using Gadgets = SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.PrefabPlugin;

/// <summary>
/// Handles UI and selection for publishing (files, default categories etc)
/// </summary>
internal class PackageSelector
{
    /// <summary>
    /// Event for package selected
    /// </summary>
    public delegate void PackageSelected();

    /// <summary>
    /// Raised by PackageSelector_OnPackageSelected only after a package has been stored and its
    /// version copied into the version boxes.
    /// </summary>
    public WeakEventStruct<PackageSelected> OnPackageSelected = new();

    private IWindowInterface m_windowMan;

    private ComboBox m_packageIdCombo;

    private ComboBox m_packageTypeCombo;

    private GUIBase m_categoryInfo;
    private Label m_categoryLabel;
    private Label m_packageInfoLabel;
    private TextBox m_packageIdTextbox;
    private TextBox m_packageDisplayNameBox;
    private TextBox m_publisherNameBox;
    private CheckBox m_signPackageCheckbox;
    private MultiLineTextBox m_description;
    private Image m_libraryIcon;
    private FileInputGadget m_libraryIconButton;
    private TextBox m_changelogTextBox;

    /// <summary>
    /// Major, minor and patch boxes; readers join their texts with dots, so 1, 2 and 5 give
    /// "1.2.5".
    /// </summary>
    private NumericTextBox[] m_versionBoxes = new NumericTextBox[3];

    private List<PublisherPackageItem> m_packages;
    /// <summary>
    /// Set either by ValidatePackage, which creates a new item, or by choosing an entry in the
    /// package combo, which reuses that entry's item.
    /// </summary>
    private PublisherPackageItem m_selectedPackage;

    /// <summary>
    /// The warning or rule window currently open, if any; it is cleared when that same window is
    /// destroyed.
    /// </summary>
    private Window m_msgBox;

    private List<PublisherAccountItem> m_publisherList;
    private PublisherAccountItem m_selectedPublisher;

    /// <summary>
    /// Fixed at construction; it decides between the sign checkbox and the changelog box, and
    /// whether choosing a publisher generates an ID or refills the package combo.
    /// </summary>
    private bool m_bCreateNewPackageId;
    private bool m_bLocalPackage;
    /// <summary>
    /// The changelog box is only looked up when updating, so this is empty for new packages.
    /// </summary>
    public string PackageChangelog => m_changelogTextBox != null ? m_changelogTextBox.Text : string.Empty;

    public bool CreateNewPackage => m_bCreateNewPackageId;

    public PublisherPackageItem SelectedPackageItem
    {
        get
        {
            if (m_selectedPackage != null)
            {
                // The version is written into the item on every read, so edits made after
                // ValidatePackage or after picking a package are still picked up; nothing is
                // selected yields null.
                var version = $"{m_versionBoxes[0].Text}.{m_versionBoxes[1].Text}.{m_versionBoxes[2].Text}";
                m_selectedPackage.Version = version;
            }

            return m_selectedPackage;
        }
    }

    /// <summary>
    /// Only a new package exposes the chosen publisher; updates get null.
    /// </summary>
    public PublisherAccountItem SelectedPublisher => m_bCreateNewPackageId ? m_selectedPublisher : null;

    /// <summary>
    /// The checkbox is only looked up for new packages, so updates report false.
    /// </summary>
    public bool SignPackage => m_signPackageCheckbox != null ? m_signPackageCheckbox.Checked : false;

    /// <summary>
    /// The selected publisher's name is used only when the publisher name gadget was not found in
    /// the panel.
    /// </summary>
    public string PublisherName => m_publisherNameBox != null ? m_publisherNameBox.Text : m_selectedPublisher != null ? m_selectedPublisher.name : string.Empty;

    /// <summary>
    /// True only when the certificate preferences name a file and that file exists on disk.
    /// </summary>
    private bool CheckCertificateSettings()
    {
        var prefs = PreferencesManager.Get<CertificatePreferences>();
        var strCertLocation = prefs.CertSettings.CertificateFile;
        if (string.IsNullOrEmpty(strCertLocation))
        {
            return false;
        }

        return FileIO.CheckFileExists(strCertLocation);
    }

    /// <summary>
    /// Constructor for package selector
    /// </summary>
    /// <param name="_windowMan">Window manager</param>
    /// <param name="_bCreateNewPackageId">True if user = creating a new project (random ID etc) or false = updating existing project</param>
    public PackageSelector(IWindowInterface _windowMan, bool _bCreateNewPackageId, GUIBase _packageTabPanel)
    {
        // Only the category gadgets and the sign checkbox are null-checked; the version boxes,
        // name, ID, publisher, description and icon gadgets are used directly and must exist in
        // the panel layout.
        m_windowMan = _windowMan;
        m_bCreateNewPackageId = _bCreateNewPackageId;

        var panel = _packageTabPanel;

        m_packageTypeCombo = panel.FindGadget<ComboBox>("package_type_combo");
        m_categoryLabel = panel.FindGadget<Label>("category_label");
        m_packageInfoLabel = panel.FindGadget<Label>("package_info");
        m_categoryInfo = panel.FindGadget("category_info");

        if (m_categoryLabel != null)
        {
            m_categoryLabel.RequestDisabled = true;
        }

        if (m_categoryInfo != null)
        {
            m_categoryInfo.RequestDisabled = true;
        }

        m_versionBoxes[0] = panel.FindGadget<NumericTextBox>("version_box_1");
        m_versionBoxes[1] = panel.FindGadget<NumericTextBox>("version_box_2");
        m_versionBoxes[2] = panel.FindGadget<NumericTextBox>("version_box_3");

        m_packageDisplayNameBox = panel.FindGadget<TextBox>("display_name_textbox");
        m_packageIdTextbox = panel.FindGadget<TextBox>("package_id_textbox");
        m_publisherNameBox = panel.FindGadget<TextBox>("publisher_name_textbox");

        m_description = panel.FindGadget<MultiLineTextBox>("package_description");

        m_libraryIcon = panel.FindGadget<Image>("package_icon");
        m_libraryIconButton = panel.FindGadget<FileInputGadget>("package_icon_browse");

        if (_bCreateNewPackageId)
        {
            // Prefill for new packages so user can just hit publish and their new package has something :)
            m_versionBoxes[0].Text = "1";
            m_versionBoxes[1].Text = "0";
            m_versionBoxes[2].Text = "0";

            m_signPackageCheckbox = panel.FindGadget<CheckBox>("sign_check");
            // When no usable certificate is configured, signing is unticked and deactivated so it
            // cannot be requested.
            if (m_signPackageCheckbox != null && !CheckCertificateSettings())
            {
                m_signPackageCheckbox.Checked = false;
                m_signPackageCheckbox.Deactivated = true;
            }
        }
        else
        {
            m_changelogTextBox = panel.FindGadget<TextBox>("changelog_textbox");
        }

        // Prepopulate what we can from the prefab metadata
        m_packageDisplayNameBox.Text = ProjectInfo.Current.mPrefabMetadata?.DisplayName;
        // With no prefab metadata the null-conditional access puts null into these fields.
        m_publisherNameBox.Text = ProjectInfo.Current.mPrefabMetadata?.Author;
        m_packageIdTextbox.Text = ProjectInfo.Current.mPrefabMetadata?.PackageId;
        m_description.Text = ProjectInfo.Current.mPrefabMetadata?.Description;

        // Check for a prexisting icon first
        var projectIconPath = FileIO.PathCombine(FileIO.FolderName(ProjectInfo.Current.pathToYYP), "options", "main", "template_icon.png");
        // projectIconPath is both the first place looked for an icon and where a newly chosen
        // image is copied.
        var iconPath = projectIconPath;

        if (!FileIO.CheckFileExists(iconPath))
        {
            // Load gms icon.
            var libIconPath = FileIO.PathCombine("${current_skin}", "Images", "gms_logo_temp.png");

            // The skin placeholder in the fallback path is resolved through GUIStyle and then
            // macro expansion.
            iconPath = MacroExpansion.Expand(GUIStyle.ResolveGUIPath(libIconPath));
        }

        m_libraryIcon.ImageFlags = eImageFlags.CENTRE_X_TO_FIT | eImageFlags.CENTRE_Y_TO_FIT;

        m_libraryIcon.ImagePath = iconPath;
        // The icon is shown at 128 pixels scaled for DPI, here and again after a new image is
        // chosen.
        m_libraryIcon.Width = GUIMeasurement.DpiPixels(128f);
        m_libraryIcon.Height = GUIMeasurement.DpiPixels(128f);

        m_libraryIconButton.SetFilterType("FileFilters_ImageFiles", ".png");

        // A chosen file is copied over the project icon path before the image reloads, so the new
        // icon is saved in the project folder as well as shown.
        m_libraryIconButton.OnValueChanged.DoEveryTime((string _value) =>
        {
            FileIO.CopyFile(_value, projectIconPath);
            m_libraryIcon.ImagePath = projectIconPath;
            m_libraryIcon.Width = GUIMeasurement.DpiPixels(128f);
            m_libraryIcon.Height = GUIMeasurement.DpiPixels(128f);
            m_libraryIcon.ReloadCurrentFrame();
        });

        // Pre-fill version.
        for (var i = 0; i < 3; i++)
        {
            // Both modes start from 1.0.0 here, whatever the new-package branch set above.
            m_versionBoxes[i].Text = i == 0 ? "1" : "0";
        }

        if (!string.IsNullOrEmpty(ProjectInfo.Current.mPrefabMetadata?.Version))
        {
            // Up to three dot-separated parts are copied and missing parts keep their 0, then the
            // patch is bumped: "2.3" becomes 2.3.1 and "1.4.7" becomes 1.4.8.
            var version = ProjectInfo.Current.mPrefabMetadata?.Version.Split('.');
            for (var i = 0; i < 3 && i < version.Length; i++)
            {
                m_versionBoxes[i].Text = version[i];
            }

            m_versionBoxes[2].Value++;
        }
    }

    /// <summary>
    /// Runs only the local checks; on success it replaces m_selectedPackage with a new item built
    /// from the current fields, and on failure it shows a warning and keeps the previous selection.
    /// </summary>
    public bool ValidatePackage()
    {
        if (!ValidateCreateLocalAsset()) // Always do local 
        {
            return false;
        }

        var packageId = m_packageIdTextbox.Text;

        var displayName = m_packageDisplayNameBox.Text;
        var version = $"{m_versionBoxes[0].Text}.{m_versionBoxes[1].Text}.{m_versionBoxes[2].Text}";
        m_selectedPackage = new(packageId, displayName, version);
        m_selectedPackage.Category = m_description.Text;

        return true;
    }

    private void ShowMessage(string _msg, string[] _args = null)
    {
        // Any open warning is closed first so only one window is tracked at a time.
        if (m_msgBox != null)
        {
            m_msgBox.Close(Gadgets.eWindowCloseReason.Options);
        }

        m_msgBox = MessageDialog.ShowWarning("Dialog_Error", _msg, _args);

        // The reference is cleared only if the destroyed window is still the tracked one, so
        // closing an older window cannot wipe a newer one.
        m_msgBox.OnDestroyed.DoEveryTime((GUIBase _g) =>
        {
            if (_g == m_msgBox)
            {
                m_msgBox = null;
            }
        });
    }

    private bool ValidateCreateLocalAsset()
    {
        var strippedDisplayName = m_packageDisplayNameBox.Text.Trim();
        var strippedPackageId = m_packageIdTextbox.Text.Trim();
        // The characters returned here are checked against the package ID only, not the display
        // name.
        char[] invalidCharacters = EvdaRenPath.GetInvalidFileNameChars();

        // Trimming is used only for the emptiness test; ValidatePackage later stores the untrimmed
        // text.
        if (string.IsNullOrEmpty(strippedDisplayName) ||
            string.IsNullOrEmpty(strippedPackageId) ||
            strippedPackageId.IndexOfAny(invalidCharacters) != -1)
        {
            // Show simple validation error dialog
            ShowMessage("Package_Local_ValidationError");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Two stages with three rules each; a display name failure returns before the ID is checked,
    /// and each flag index matches one rule label in the dialog.
    /// </summary>
    private bool ValidateCreateAsset()
    {
        // Check the assets display name
        var bDisplayNameFail = new bool[3];

        var displayName = m_packageDisplayNameBox.Text;

        // Accepts lengths 5 to 30 inclusive.
        if (displayName.Length < 5 || displayName.Length > 30)
        {
            bDisplayNameFail[0] = true;
        }

        // The length test keeps the empty string from being indexed.
        if (displayName.Length < 1 || !char.IsLetter(displayName[0]))
        {
            bDisplayNameFail[1] = true;
        }

        var regex = new Regex("^[a-zA-Z0-9 \\-_\\.&'!,]+$");
        // Allows only ASCII letters, digits, space and - _ . & ' ! , with at least one character,
        // so "My Asset!" passes while "Café" fails this rule.
        bDisplayNameFail[2] = !regex.IsMatch(displayName);

        // Step 1 fail
        if (bDisplayNameFail[0] || bDisplayNameFail[1] || bDisplayNameFail[2])
        {
            ShowValidationErrorDialog("create_new_asset_displayname_error", bDisplayNameFail);
            return false;
        }

        // Check the asset id
        var bPackageIdFail = new bool[3];

        // Should have 3 sections
        var packageId = m_packageIdTextbox.Text;

        // "com.acme.tool" gives three sections; "com.acme" fails rule one.
        var sections = packageId.Split('.');

        if (sections.Length != 3)
        {
            bPackageIdFail[0] = true;
        }

        // Shouldn't contain a space
        if (packageId.Contains(' '))
        {
            bPackageIdFail[1] = true;
        }

        // Should only contain letters/numbers. First section should only contain letters
        for (var i = 0; i < sections.Length; i++)
        {
            var section = sections[i];

            for (var j = 0; j < section.Length; j++)
            {
                var chr = section[j];

                // "com.acme2.tool" passes, while "c0m.acme.tool" fails rule three; empty sections
                // such as "a..b" add no characters and so pass this rule.
                if (i == 0) /* Should only contain letters */
                {
                    if (!char.IsLetter(chr))
                    {
                        bPackageIdFail[2] = true;
                    }
                }
                else
                {
                    if (!char.IsLetterOrDigit(chr))
                    {
                        bPackageIdFail[2] = true;
                    }
                }
            }
        }

        if (bPackageIdFail[0] || bPackageIdFail[1] || bPackageIdFail[2])
        {
            ShowValidationErrorDialog("create_new_asset_packageid_error", bPackageIdFail);
            return false;
        }

        return true;
    }

    private void ShowValidationErrorDialog(string _layoutId, bool[] bFail)
    {
        var layoutElements = m_windowMan.CreateLayout(_layoutId);
        // The first element of the created layout is taken to be the dialog window.
        var win = layoutElements[0] as Window;

        var labels = new Label[3]
        {
            win.FindGadget<Label>("label_rule1"),
            win.FindGadget<Label>("label_rule2"),
            win.FindGadget<Label>("label_rule3"),
        };

        var button = win.FindGadget<Button>("button_ok");
        button.OnButtonClick.DoEveryTime(() =>
        {
            win.Close(Gadgets.eWindowCloseReason.Options);
        });

        for (var i = 0; i < Math.Min(labels.Count(), bFail.Length); i++)
        {
            // Failed rules are shown in white and passing rules in slate grey; the loop stops at
            // the shorter of the label and flag arrays.
            labels[i].ContentColour = bFail[i] ? Colour.White : Colour.SlateGrey;
        }

        // Close previous message boxes
        if (m_msgBox != null)
        {
            m_msgBox.Close(Gadgets.eWindowCloseReason.Options);
        }

        m_msgBox = win;

        m_msgBox.OnDestroyed.DoEveryTime((GUIBase _g) =>
        {
            if (_g == m_msgBox)
            {
                m_msgBox = null;
            }
        });

        // The window is only added and focused after it is tracked in m_msgBox, using the same
        // replace and clear rules as ShowMessage.
        m_windowMan.AddWindow(m_msgBox, false, false);
        m_windowMan.SetFocus(m_msgBox, true, false, false);
    }

    public void OnClose()
    {
        if (m_msgBox != null)
        {
            // The reference is cleared directly as well, not left to the destroy handler.
            m_msgBox.Close(Gadgets.eWindowCloseReason.Options);
            m_msgBox = null;
        }
    }

    private void PopulatePackageCombo()
    {
        // Nothing happens if the combo is missing or already destroyed.
        if (m_packageIdCombo != null && !m_packageIdCombo.Destroyed)
        {
            if (m_packages != null)
            {
                // Gadget in the list will be destroyed
                m_packageIdCombo.SelectionListBox.RemoveAllListItems(false);

                foreach (var package in m_packages)
                {
                    // With no publisher chosen every package is listed; otherwise only that
                    // publisher's packages.
                    if (m_selectedPublisher != null && m_selectedPublisher.id != package.PublisherId)
                    {
                        continue;
                    }

                    var item = new Label(package.Name);
                    item.StyleName = "list_box_enum_label";
                    // The tag carries the package item so the selection handler can read it back
                    // from the label.
                    item.Tag = package;

                    m_packageIdCombo.SelectionListBox.AddListItem(item);
                }
            }

            // The first item is selected even when the list is empty or no packages were loaded.
            m_packageIdCombo.SelectionListBox.SelectFirstItem();
        }
    }

    private void OnPublisherSelected(GUIBase _item)
    {
        // A tag that is not a publisher item gives null, which clears the selection and skips ID
        // generation.
        var publisher = _item.Tag as PublisherAccountItem;

        m_selectedPublisher = publisher;

        if (m_bCreateNewPackageId)
        {
            if (m_selectedPublisher != null)
            {
                var projectName = MacroExpansion.Expand("${project_name}");

                if (string.IsNullOrEmpty(projectName))
                {
                    projectName = "assetname";
                }

                // Non-alphanumeric characters are stripped from both names, so publisher "Acme
                // Ltd" and project "My-Game" give "com.AcmeLtd.MyGame".
                var packageId = $"com.{AlphaNumericString(m_selectedPublisher.name)}.{AlphaNumericString(projectName)}";

                m_packageIdTextbox.Text = packageId;
            }
        }
        else
        {
            // When updating, the package list is refiltered for the newly chosen publisher.
            PopulatePackageCombo();
        }
    }

    /// <summary>
    /// Keeps only letters and digits in their original order; null gives an empty string.
    /// </summary>
    private string AlphaNumericString(string? _str)
    {
        var result = new System.Text.StringBuilder();

        if (_str is { })
        {
            foreach (var c in _str)
            {
                if (char.IsLetterOrDigit(c))
                {
                    result.Append(c);
                }
            }
        }

        return result.ToString();
    }

    private void PackageSelector_OnPackageSelected(GUIBase _item)
    {
        var package = _item.Tag as PublisherPackageItem;

        // Items whose tag is not a package are ignored, with no state change and no event.
        if (package != null)
        {
            m_selectedPackage = package;

            if (m_packageIdTextbox != null)
            {
                m_packageIdTextbox.Text = package.PackageID;
            }

            // Set default version.
            for (var i = 0; i < 3; i++)
            {
                m_versionBoxes[i].Text = i == 0 ? "1" : "0";
            }

            // Unlike the constructor, the stored version is copied without bumping the patch, and
            // parts beyond the third are ignored.
            if (!string.IsNullOrEmpty(package.Version))
            {
                var version = package.Version.Split('.');
                for (var i = 0; i < 3 && i < version.Length; i++)
                {
                    m_versionBoxes[i].Text = version[i];
                }
            }

            // Broadcast
            if (OnPackageSelected.HasListeners)
            {
                OnPackageSelected.Throw();
            }
        }
    }
}
