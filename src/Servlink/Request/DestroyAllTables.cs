/*
 * Request with no arguments and no reply data, identified only by DestroyAllTablesId.
 */
namespace Obtanix.Servlink.Request
{
    public sealed class DestroyAllTables : Request
    {
        public DestroyAllTables(FinishedDelegate finished) : base(finished)
        {
        }

        protected override byte Identifier { get { return DestroyAllTablesId; } }
    }
}
