namespace FENBEVO.IDBModel.DataDefinition
{
    /// <summary>
    /// Marks the types whose objects a ModelWriter stores.
    /// </summary>
    public interface IDBEntity
    {
    }
}
