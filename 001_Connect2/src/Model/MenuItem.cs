namespace Connect2.Model
{
    /// <summary>
    /// An entry of the menu; Name is its display text from Text.Menu.
    /// </summary>
    public class MenuItem
    {
        public string Name { get; set; }
    }
}
