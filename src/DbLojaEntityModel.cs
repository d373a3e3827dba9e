/*
 * Entity Framework context over the database named by the LojaSQLServer connection settings. It
 * exposes two entity sets and wraps two stored procedures, and its model comes from compiled
 * mapping resources rather than from code-first conventions. CreateContext builds a fresh entity
 * connection string from the service configuration on each call and returns a new context.
 */
namespace WindowsServiceClient
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Core.EntityClient;
    
    public class DbLojaEntityModel : DbContext
    {
        /// <summary>
        /// Resolves the connection string named DbLojaEntityModel from the application
        /// configuration file, whereas CreateContext goes through the string-taking constructor.
        /// </summary>
        public DbLojaEntityModel()
            : base("name=DbLojaEntityModel")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here makes any attempt to derive the model from the classes fail, so the
            // mapping must come from the metadata resources named in the connection string.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<SOLDEVEL_UPLOAD> SOLDEVEL_UPLOAD { get; set; }
        public virtual DbSet<PARAMETROS> PARAMETROS { get; set; }
    
        /// <summary>
        /// The caller builds the three ObjectParameter arguments and reads any output values back
        /// from them after the call. The int returned is what ExecuteFunction reports, not a result
        /// set.
        /// </summary>
        public virtual int USP_SEL_SOLDEVEL_UPLOAD(System.Data.Entity.Core.Objects.ObjectParameter xML, System.Data.Entity.Core.Objects.ObjectParameter rEGISTRO, System.Data.Entity.Core.Objects.ObjectParameter lOJA)
        {
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("USP_SEL_SOLDEVEL_UPLOAD", xML, rEGISTRO, lOJA);
        }
    
        public virtual int USP_UPD_SOLDEVEL_UPLOAD(Nullable<decimal> rEGISTRO)
        {
            // A null REGISTRO still needs a typed parameter, so the decimal type is supplied and
            // the procedure receives a database null.
            var rEGISTROParameter = rEGISTRO.HasValue ?
                new System.Data.Entity.Core.Objects.ObjectParameter("REGISTRO", rEGISTRO) :
                new System.Data.Entity.Core.Objects.ObjectParameter("REGISTRO", typeof(decimal));
    
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("USP_UPD_SOLDEVEL_UPLOAD", rEGISTROParameter);
        }
    
        public DbLojaEntityModel(string connectionString) : base(connectionString)
        {
        }

        public static DbLojaEntityModel CreateContext()
        {
            return new DbLojaEntityModel(
                new EntityConnectionStringBuilder
                {
                    Provider = "System.Data.SqlClient",
                    Metadata = @"res://*/DBLojaEntityModel.csdl|res://*/DBLojaEntityModel.ssdl|res://*/DBLojaEntityModel.msl",
                    ProviderConnectionString = SharedWindowsServicesUtilities.Utilitarios.GetSQLConnectionString(ConnectedService.serviceConfig, "LojaSQLServer")
                }.ConnectionString);
        }
    }
}
