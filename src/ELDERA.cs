/*
 * Implements the ISXDES plugin contract. It exposes a fixed id, display name and version string,
 * and an icon read from an embedded bitmap. Each Encry or Dencry call opens a new modeless form
 * and passes it the caller's argument string and this object; the form later reads Id and Version
 * back for its submit fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ISXDESInterface;

namespace ELDERA.Plugin.SELDEBEX
{
    public class ELDERA : ISXDES
    {

        private FrmEncry frmEncry;
        private FrmDencry frmDencry;
        public String Id => "SELDEBEX";
        public String Name => "省公共统一CA";
        public String Version => "20190618";
        public Image Icon
        {
            get
            {
                // The resource name is the declaring type's namespace plus ca.bmp, so moving the
                // class to another namespace changes the name looked up.
                Type type = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;

                using (System.IO.Stream imgStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
string.Format("{0}.{1}", type.Namespace, "ca.bmp")))
                {

                    using (Image streamImg = Image.FromStream(imgStream))
                    {
                        // A Bitmap copy is returned because an image made by Image.FromStream
                        // depends on its stream, and the using blocks dispose that stream.
                        return new Bitmap(streamImg);
                    }
                }
            }
        }

        public void Init()
        {
        }
        public Panel Panel { get; set; }

        public void Encry(String arg)
        {
            frmEncry = new FrmEncry(this, arg);
            frmEncry.Show();
        }
        public void Dencry(String arg)
        {
            frmDencry = new FrmDencry(this, arg);
            frmDencry.Show();
        }
    }
}
