/*
 * Builds a fixed-size warranty window holding a browser control and an OK button, kept as one
 * shared instance created the first time Instance is read. Register adds a menu entry that shows
 * the window. The button hides it; a close requested by the user is cancelled without hiding, so
 * the button is the way to dismiss it. The form centers on its parent each time it becomes
 * visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Moskito_Downloader
{
    [DesignerCategory( "" )]
    public class WarrantyDialog : Form
    {
        private WarrantyDialog()
        {
            WebBrowser browser = new WebBrowser();
            browser.Location = new Point( 12, 12 );
            browser.MinimumSize = new Size( 20, 20 );
            browser.Size = new Size( 393, 343 );
            browser.TabStop = false;
            // The browser's content is not set here; the browser is registered with Localization
            // under the Warranty_Text key.
            Localization.Instance.RegisterControl( browser, Localization.Key.Warranty_Text );

            Button btnOk = new Button();
            btnOk.Location = new Point( 12, 361 );
            btnOk.Size = new Size( 393, 23 );
            // Hide rather than Close keeps the shared instance alive for the next show.
            btnOk.Click += ( sender, e ) => Hide();
            Localization.Instance.RegisterControl( btnOk, Localization.Key.Warranty_Button );

            AutoScaleDimensions = new SizeF( 6F, 13F );
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size( 417, 396 );
            ControlBox = false;
            Controls.Add( btnOk );
            Controls.Add( browser );
            FormBorderStyle = FormBorderStyle.FixedDialog;
            FormClosing += ( sender, e ) =>
                           {
                               if( e.CloseReason == CloseReason.UserClosing )
                               {
                                   // The close is cancelled and the form stays visible; closes for
                                   // other reasons, such as the application exiting, go ahead.
                                   e.Cancel = true;
                               }
                           };
            MaximizeBox = false;
            MinimizeBox = false;
            VisibleChanged += ( sender, e ) =>
                              {
                                  if( Visible )
                                  {
                                      // VisibleChanged fires on hide as well, so centering happens
                                      // only when the form is shown.
                                      CenterToParent();
                                  }
                              };
            // The button has focus at start, so keyboard input goes to the button rather than the
            // browser.
            ActiveControl = btnOk;

            // The window title comes from the Warranty_Title registration rather than a fixed
            // string.
            Localization.Instance.RegisterControl( this, Localization.Key.Warranty_Title );
        }

        /// <summary>
        /// Each call adds another menu entry, and all of them show the same form.
        /// </summary>
        public void Register( ToolStripItemCollection parent )
        {
            ToolStripMenuItem entry = new ToolStripMenuItem();
            entry.Click += ShowForm;
            Localization.Instance.RegisterControl( entry, Localization.Key.Warranty_Menu );
            parent.Add( entry );
        }

        private void ShowForm( object sender, EventArgs e )
        {
            Show();
        }

        private static WarrantyDialog instance;

        public static WarrantyDialog Instance
        {
            get
            {
                // Creates the form on the first read and returns that same object on every later
                // read.
                if( instance == null )
                {
                    instance = new WarrantyDialog();
                }

                return instance;
            }
        }
    }
}
