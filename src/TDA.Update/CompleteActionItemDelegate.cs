namespace PrileRex.TDA.Update
{
    /// <summary>
    /// Shows the result of the step with the given id.
    /// </summary>
    public delegate void CompleteActionItemDelegate(int? id, bool success, string message);
}
