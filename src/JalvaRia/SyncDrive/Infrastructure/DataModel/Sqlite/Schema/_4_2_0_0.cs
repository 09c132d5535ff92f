/*
 * An empty class in the schema namespace; it declares no members.
 */
namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite.Schema
{
    class _4_2_0_0
    {
    }
}
