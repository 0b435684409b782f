/*
 * Edits a MonsterEntry in a form, holding every change as pending until Save. The constructor
 * fills the controls from the entry. The picture and link buttons only set flags and refresh the
 * preview or the link text. Save validates the fields, writes them to the entry, adds a new entry
 * to the book, applies the picture and link changes and saves the book. Closing without Save
 * leaves both the book and the entry untouched.
 */
namespace DrataVel;

using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrataVel.Services;

/// <summary>
/// Edits one monster entry: name, level, tier, its picture and its links.
/// The same window creates a new entry (optionally with a suggested name and
/// a key to link) or edits an existing one.
/// </summary>
public partial class MonsterEditorWindow : Window
{
    /// <summary>Tier choices offered in the tier box.</summary>
    public static readonly string[] Tiers = { Messages.Strings.CM(), Messages.Strings.eR(), Messages.Strings.er(), Messages.Strings.eS(), Messages.Strings.dn() };

    private readonly MonsterBook _book;
    /// <summary>
    /// A new entry is created here but reaches the book only in Save.
    /// </summary>
    private readonly MonsterEntry _entry;
    private readonly bool _isNew;
    private readonly string? _linkKey; // the key linked to this entry on save.
    private string? _newPicture; // source image picked from disk, applied on save.
    /// <summary>
    /// This flag and _newPicture are never both set: choosing a file clears the removal, and
    /// removing clears the chosen file.
    /// </summary>
    private bool _removePicture;
    private bool _unlink;

    public MonsterEditorWindow(MonsterBook book, MonsterEntry? entry, string? suggestedName = null, string? linkKey = null)
    {
        InitializeComponent();
        _book = book;
        _isNew = entry is null;
        _entry = entry ?? new MonsterEntry { Name = suggestedName?.Trim() ?? Messages.Strings.CM() };
        _linkKey = linkKey;

        Heading.Text = _isNew ? Messages.Strings.ek() : Messages.Strings.eK();
        NameBox.Text = _entry.Name;
        LevelBox.Text = _entry.Level > 0 ? _entry.Level.ToString() : Messages.Strings.CM();
        TierBox.ItemsSource = Tiers;
        // A tier that is not in Tiers falls back to the same default string as the first choice.
        TierBox.SelectedItem = Tiers.Contains(_entry.Tier) ? _entry.Tier : Messages.Strings.CM();
        ShowPicture(_entry.PictureImage);
        ShowLink();

        Loaded += (_, _) => NameBox.Focus();
    }

    private void ShowPicture(ImageSource? image)
    {
        PictureBox.Source = image;
        NoPicture.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowLink()
    {
        // Counts existing links unless unlinking is pending, plus one for a key still to be
        // linked. Example: two links and a key give 3; after Unlink with a key the count is 1,
        // which shows the single-key text.
        var links = (_unlink ? 0 : _entry.Links.Count) + (_linkKey is null ? 0 : 1);
        LinkText.Text = links == 0
            ? Messages.Strings.eN()
            : _linkKey is not null && links == 1
                ? Messages.Strings.em()
                : Messages.Strings.eL() + links + Messages.Strings.el() + (links == 1 ? Messages.Strings.CM() : Messages.Strings.du()) + Messages.Strings.eM();
        UnlinkButton.Visibility = !_unlink && _entry.Links.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChoosePicture(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = Messages.Strings.en(), Filter = Messages.Strings.eO() };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var preview = new BitmapImage();
            preview.BeginInit();
            // OnLoad reads the file during EndInit, so a bad or unreadable file fails inside this
            // try, before the path is kept.
            preview.CacheOption = BitmapCacheOption.OnLoad;
            preview.DecodePixelWidth = 128; // thumbnail only.
            preview.UriSource = new Uri(dialog.FileName);
            preview.EndInit();

            ShowPicture(preview);
            _newPicture = dialog.FileName;
            _removePicture = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Messages.Strings.eo() + ex.Message, Messages.Strings.bZ());
        }
    }

    private void RemovePicture(object sender, RoutedEventArgs e)
    {
        _newPicture = null;
        _removePicture = true;
        ShowPicture(null);
    }

    private void Unlink(object sender, RoutedEventArgs e)
    {
        _unlink = true;
        ShowLink();
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Messages.Strings.eP(), Messages.Strings.bZ());
            return;
        }

        var level = 0;
        // An empty level is stored as 0; anything else must parse as a whole number from 1 to 999,
        // so 0, 1000 or text are rejected.
        if (LevelBox.Text.Trim().Length > 0 && (!int.TryParse(LevelBox.Text.Trim(), out level) || level < 1 || level > 999))
        {
            MessageBox.Show(this, Messages.Strings.ep(), Messages.Strings.bZ());
            return;
        }

        _entry.Name = name;
        _entry.Level = level;
        _entry.Tier = TierBox.SelectedItem as string ?? Messages.Strings.CM();

        // A new entry is added only after its fields have been filled in.
        if (_isNew)
            _book.Add(_entry);

        // A removed picture's file is deleted; a newly picked one is set.
        if (_removePicture)
        {
            var oldFile = _entry.Picture;
            if (oldFile is not null)
            {
                try
                {
                    // A failed delete is ignored, and the entry still loses its picture reference.
                    File.Delete(Path.Combine(MonsterBook.PictureFolder, oldFile));
                }
                catch
                {
                }
                _entry.Picture = null;
            }
        }

        if (_newPicture is not null)
        {
            try
            {
                _book.SetPicture(_entry, _newPicture);
            }
            catch (Exception ex)
            {
                // A picture that cannot be set is reported, but the rest of the save still goes
                // on.
                MessageBox.Show(this, Messages.Strings.eQ() + ex.Message, Messages.Strings.bZ());
            }
        }

        // Unlink runs before Link, so the pending key is linked after any unlinking.
        if (_unlink)
            _book.Unlink(_entry);
        if (_linkKey is not null)
            _book.Link(_entry, _linkKey);
        _book.Save();
        // Setting DialogResult closes the dialog and reports success to the caller.
        DialogResult = true;
    }
}
