using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Registers the SQLite provider with EF6 in code, so no app.config entries are needed.
    /// </summary>
    public class AudCalDbConfiguration : DbConfiguration
    {
        public AudCalDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new ProviderFactoryResolver());
        }

        /// <summary>
        /// A SQLiteConnection names no factory of its own, so EF6 is told which one it belongs to.
        /// </summary>
        private class ProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                if (connection is SQLiteConnection)
                {
                    return SQLiteFactory.Instance;
                }
                if (connection is EntityConnection)
                {
                    return EntityProviderFactory.Instance;
                }
                return null;
            }
        }
    }
}
