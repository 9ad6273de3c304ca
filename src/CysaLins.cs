namespace GalteTix
{
    /// <summary>
    /// The eight-phone download window under its own title.
    /// </summary>
    public class CysaLins : Alririo_Multiple_Download
    {
        public CysaLins()
        {
            this.Text = "CysaLins";
        }
    }
}
