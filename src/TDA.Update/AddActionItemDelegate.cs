namespace PrileRex.TDA.Update
{
    /// <summary>
    /// Adds a step to the list shown to the user and returns its id.
    /// </summary>
    public delegate int? AddActionItemDelegate(string text);
}
