using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;

namespace WelbeTia.Views
{
    public partial class AddFromDiscoveryDialog : Window
    {
    private const string NoneLabel = "(Keine Kachel)";
        public string? Host { get; private set; }
        public string? Username { get; private set; }
        public string? Password { get; private set; }
        public bool UseAuth { get; private set; }
    /// <summary>
    /// Selected category name (or <c>null</c> for the "none" entry).
    /// </summary>
    public string? SelectedCategory { get; private set; }

        /// <summary>
        /// Populate the category dropdown. Call once before/after ShowDialog; either is fine.
        /// Pre-selects <paramref name="preselect"/> if it matches a category,
        /// otherwise falls back to the "none" entry.
        /// </summary>
        public void SetCategories(IEnumerable<string>? categoryNames, string? preselect = null)
        {
            try
            {
                // Distinct and OrderBy use default string equality and ordering, so names
                // differing only in case remain separate entries.
                var names = categoryNames?
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList() ?? new List<string>();
                // NoneLabel is inserted after sorting so it always stays at index 0, which the
                // fallback selection below relies on. A null or empty category list leaves only
                // this entry.
                names.Insert(0, NoneLabel);
                CategoryCombo.ItemsSource = names;
                if (!string.IsNullOrWhiteSpace(preselect) && names.Contains(preselect))
                    CategoryCombo.SelectedItem = preselect;
                else
                    CategoryCombo.SelectedIndex = 0;
            }
            catch
            {
                // Defensive: never throw while populating dropdown — discovery should still work.
            }
        }

        public AddFromDiscoveryDialog()
        {
            InitializeComponent();
            UserBox.Text = "admin";
            PassBox.Password = "123456";
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Host = HostBox.Text?.Trim();
            UseAuth = AuthRequired.IsChecked == true;
            if (UseAuth)
            {
                var user = UserBox.Text?.Trim();
                var pass = PassBox.Password;
                // A blank user name falls back to "admin". The password is kept exactly as typed,
                // untrimmed, and an empty one is allowed.
                Username = string.IsNullOrWhiteSpace(user) ? "admin" : user;
                Password = pass ?? string.Empty;
            }
            else
            {
                // When authentication is off, the credentials are cleared even if the boxes still
                // hold text.
                Username = null;
                Password = null;
            }

            var selected = CategoryCombo.SelectedItem as string;
            // The "none" entry maps back to null, matching SelectedCategory's contract.
            SelectedCategory = string.Equals(selected, NoneLabel) ? null : selected;

            DialogResult = true;
            Close();
        }
    }
}
