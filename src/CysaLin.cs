namespace GalteTix
{
    /// <summary>
    /// The single-phone download window under its own title.
    /// </summary>
    public class CysaLin : Alririo_Single_Download_Tool
    {
        public CysaLin()
        {
            this.Text = "CysaLin";
        }
    }
}
