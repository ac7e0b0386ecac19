/*
 * A fixed-size setup dialog that shows a title and a status line during installation and switches
 * to an error layout on failure. SetStatus replaces the status text and hides the link. ShowError
 * moves the first http or https URL in the message into a clickable link, sizes both labels to
 * their text, stacks the link and an OK button below the message, and grows the window to fit.
 * Both methods re-run themselves on the UI thread through Invoke, so worker threads can call them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AutonomoSetup
{
    internal class SetupProgressForm : Form
    {
        /// <summary>
        /// Matches the scheme plus every following non-whitespace character, so punctuation stuck
        /// to the end of a URL becomes part of the link.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(@"https?://\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly LinkLabel _linkLabel;
        private readonly Button _okButton;

        public SetupProgressForm()
        {
            Text = "Talvidex Autonomo Setup";
            ClientSize = new Size(420, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;

            _titleLabel = new Label
            {
                Text = "Preparing Autonomo installation...",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(20, 20),
                AutoSize = true
            };

            _statusLabel = new Label
            {
                Text = "Initializing...",
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(80, 80, 80),
                Location = new Point(20, 55),
                Size = new Size(380, 50),
                AutoSize = false
            };

            // Starts at the status label's position; ShowError moves it below the measured message
            // before showing it.
            _linkLabel = new LinkLabel
            {
                Location = new Point(20, 55),
                Size = new Size(380, 18),
                AutoSize = false,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Underline),
                LinkBehavior = LinkBehavior.HoverUnderline,
                LinkColor = Color.FromArgb(0, 102, 180),
                ActiveLinkColor = Color.FromArgb(0, 82, 145),
                VisitedLinkColor = Color.FromArgb(0, 102, 180),
                Visible = false,
                TabStop = true
            };
            _linkLabel.LinkClicked += (_, __) =>
            {
                if (!string.IsNullOrWhiteSpace(_linkLabel.Text))
                {
                    // UseShellExecute lets the shell open the URL with its default handler instead
                    // of treating it as an executable path.
                    Process.Start(new ProcessStartInfo(_linkLabel.Text) { UseShellExecute = true });
                }
            };

            _okButton = new Button
            {
                Text = "OK",
                Size = new Size(80, 30),
                Visible = false
            };
            _okButton.Click += (_, __) => Close();

            Controls.Add(_titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_linkLabel);
            Controls.Add(_okButton);
        }

        public void SetStatus(string message)
        {
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the update has run on the UI thread.
                Invoke((MethodInvoker)(() => SetStatus(message)));
                return;
            }

            _statusLabel.Text = message;
            // Hides any link left over from an earlier error.
            _linkLabel.Visible = false;
        }

        public void ShowError(string message)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() => ShowError(message)));
                return;
            }

            // Only the first URL is split out; any later ones stay in the text.
            var match = UrlRegex.Match(message);
            // For a message "See " followed by a URL, the label shows "See" because TrimEnd drops
            // the space left in front of the removed URL.
            string textOnly = match.Success
                ? message.Remove(match.Index, match.Length).TrimEnd()
                : message;

            _statusLabel.ForeColor = Color.DarkRed;
            _statusLabel.Text = textOnly;

            // With the label's width and unbounded height under WordBreak, this gives the wrapped
            // text height. The 50-pixel status label then grows or shrinks to fit.
            var size = TextRenderer.MeasureText(textOnly, _statusLabel.Font, new Size(_statusLabel.Width, int.MaxValue), TextFormatFlags.WordBreak);
            _statusLabel.Height = size.Height + 8;

            // Running Y position: the link sits 8 pixels below the message, and the button sits 12
            // below the link.
            int nextY = _statusLabel.Bottom + 8;

            if (match.Success)
            {
                _linkLabel.Text = match.Value;
                var linkSize = TextRenderer.MeasureText(match.Value, _linkLabel.Font, new Size(_linkLabel.Width, int.MaxValue), TextFormatFlags.WordBreak);
                _linkLabel.Height = linkSize.Height + 4;
                _linkLabel.Location = new Point(_linkLabel.Left, nextY);
                _linkLabel.Visible = true;
                nextY = _linkLabel.Bottom + 12;
            }
            else
            {
                _linkLabel.Visible = false;
            }

            _okButton.Location = new Point(ClientSize.Width - _okButton.Width - 20, nextY);
            _okButton.Visible = true;
            // With both set, Enter and Escape press OK, and OK closes the form.
            AcceptButton = _okButton;
            CancelButton = _okButton;

            int required = _okButton.Bottom + 20;
            // The window only grows here and is never shrunk to fit a shorter error.
            if (ClientSize.Height < required)
            {
                ClientSize = new Size(ClientSize.Width, required);
            }

            _okButton.BringToFront();
        }
    }
}
