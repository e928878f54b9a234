/*
 * Builds a fixed-size About window in code and keeps one shared instance of it, created the first
 * time Instance is read. Register adds a menu entry whose click shows that instance. Pressing the
 * button or a user close only hides the form, so the same form, with its controls and localization
 * registrations, is reused on every later show. Each time the form becomes visible it centers
 * itself on its parent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Moskito_Library;
using VtxUtils;

namespace Moskito_Downloader
{
    [DesignerCategory( "" )]
    public class AboutDialog : Form
    {
        /// <summary>
        /// Private, so Instance is the only way to get the dialog. All controls are local variables
        /// and are reachable afterwards only through Controls.
        /// </summary>
        private AboutDialog()
        {
            PictureBox pictureBoxLogo = new PictureBox();
            pictureBoxLogo.Image = Properties.Resources.pelrodorLogo;
            // The x offset of 45 centers the 250-wide logo in the 340-wide client area: 45 + 250 +
            // 45 = 340. The labels below reuse the same offset and width.
            pictureBoxLogo.Location = new Point( 45, 12 );
            pictureBoxLogo.Size = new Size( 250, 50 );
            pictureBoxLogo.SizeMode = PictureBoxSizeMode.StretchImage;

            Label labelProductName = new Label();
            labelProductName.Size = new Size( 250, 25 );
            labelProductName.Font = new Font( "Microsoft Sans Serif", 16, FontStyle.Bold );
            labelProductName.Location = new Point( 45, 72 );
            labelProductName.TextAlign = ContentAlignment.TopCenter;
            labelProductName.Text = Program.AppName;

            Label labelVersion = new Label();
            labelVersion.Size = new Size( 250, 20 );
            labelVersion.Font = new Font( "Microsoft Sans Serif", 12, FontStyle.Bold );
            labelVersion.Location = new Point( 45, 103 );
            labelVersion.TextAlign = ContentAlignment.TopCenter;
            Localization.Instance.RegisterControl( labelVersion, Localization.Key.About_Version );

            Label labelCopyright = new Label();
            labelCopyright.Size = new Size( 250, 20 );
            labelCopyright.Font = new Font( "Microsoft Sans Serif", 12, FontStyle.Bold );
            labelCopyright.Location = new Point( 45, 130 );
            labelCopyright.TextAlign = ContentAlignment.TopCenter;
            Localization.Instance.RegisterControl( labelCopyright, Localization.Key.About_Copyright );

            TextBox textBoxDescription = new TextBox();
            textBoxDescription.Multiline = true;
            textBoxDescription.Location = new Point( 10, 160 );
            textBoxDescription.Size = new Size( 320, 80 );
            textBoxDescription.Font = new Font( "Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point );

            string formatString = Localization.Instance.GetText( Localization.Key.About_DotNetVersion );
            // The localized format string is filled with the runtime version as argument {0}. A
            // placeholder with a higher index, such as {1}, makes string.Format throw a
            // FormatException.
            string text = string.Format( formatString, Environment.Version.ToString() );
            textBoxDescription.AppendText( text );

            Button btnOk = new Button();
            btnOk.Location = new Point( 11, 250 );
            btnOk.Size = new Size( 318, 24 );
            // Hide rather than Close, so the shared instance is never disposed and can be shown
            // again.
            btnOk.Click += ( sender, e ) => Hide();
            Localization.Instance.RegisterControl( btnOk, Localization.Key.About_Button );

            AutoScaleDimensions = new SizeF( 6F, 13F );
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size( 340, 284 );
            ControlBox = false;
            Controls.AddRange( new Control[] { labelProductName, labelCopyright, labelVersion, btnOk, pictureBoxLogo, textBoxDescription } );
            FormBorderStyle = FormBorderStyle.FixedDialog;
            FormClosing += ( sender, e ) =>
                           {
                               // A close requested by the user becomes a hide and is cancelled.
                               // Closes for other reasons, such as the application exiting, go
                               // ahead.
                               if( e.CloseReason == CloseReason.UserClosing )
                               {
                                   Hide();
                                   e.Cancel = true;
                               }
                           };
            MaximizeBox = false;
            MinimizeBox = false;
            VisibleChanged += ( sender, e ) =>
                              {
                                  // VisibleChanged fires on both show and hide, so centering is
                                  // done only when the form has just become visible.
                                  if( Visible )
                                  {
                                      CenterToParent();
                                  }
                              };

            Text = Program.AppName;
        }

        /// <summary>
        /// Each call creates a new menu entry; calling it for two menus gives two entries that show
        /// the same form.
        /// </summary>
        public void Register( ToolStripItemCollection parent )
        {
            ToolStripMenuItem entry = new ToolStripMenuItem();
            entry.Click += ShowForm;
            Localization.Instance.RegisterControl( entry, Localization.Key.About_Menu );
            parent.Add( entry );
        }

        private void ShowForm( object sender, EventArgs e )
        {
            // Show is modeless, so the caller does not wait for the dialog.
            Show();
        }

        private static AboutDialog instance;

        public static AboutDialog Instance
        {
            get
            {
                // Creates the form on the first read and returns that same object on every later
                // read.
                if( instance == null )
                {
                    instance = new AboutDialog();
                }

                return instance;
            }
        }
    }
}
