namespace JalvaRia.Common
{
    /// <summary>
    /// An error row of the sync database.
    /// </summary>
    public interface IError
    {
    }
}
