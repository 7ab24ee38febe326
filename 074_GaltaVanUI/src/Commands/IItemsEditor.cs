namespace GaltaVan.UI
{
    /// <summary>Turns text typed into a combo box command into one of its items.</summary>
    public interface IItemsEditor
    {
        /// <summary>The item for the text, or null when the text names none.</summary>
        object parseString(string str);

        /// <summary>Whether the character may be typed.</summary>
        bool filterChar(char ch);
    }
}
