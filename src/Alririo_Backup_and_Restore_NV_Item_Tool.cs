using System.Windows.Forms;

namespace GalteTix
{
    public class Alririo_Backup_and_Restore_NV_Item_Tool : Form
    {
    }
}
