namespace PelsaRix.Client.Models
{
    /// <summary>
    /// One entry of a checkbox list: its text and whether it is ticked.
    /// </summary>
    public class CheckBoxListItem
    {
        public CheckBoxListItem(bool isChecked, string text)
        {
            Checked = isChecked;
            Text = text;
        }

        public bool Checked { get; set; }

        public string Text { get; set; }
    }
}
