/*
 * Entity Framework database-first context over the endpoint database, exposing the SOLDEVEL_UPLOAD
 * table and two stored procedures. CreateContext builds its connection from the model metadata
 * embedded in the assembly and from the "EndpointSQLServer" settings in
 * ConnectedService.serviceConfig, so the config must be loaded before any context is created.
 */
namespace WindowsServiceClient
{
    using SharedWindowsServicesUtilities;
    using System;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;

    public class DbEndpointEntityModel : DbContext
    {
        public DbEndpointEntityModel()
            : base("name=DbEndpointEntityModel")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here keeps the model from being built by code-first conventions; it must
            // come from the metadata named in the connection string.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<SOLDEVEL_UPLOAD> SOLDEVEL_UPLOAD { get; set; }
    
        public virtual int USP_SEL_SOLDEVEL_UPLOAD(ObjectParameter xML, ObjectParameter rEGISTRO)
        {
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("USP_SEL_SOLDEVEL_UPLOAD", xML, rEGISTRO);
        }
    
        public virtual int USP_UPD_SOLDEVEL_UPLOAD(Nullable<decimal> rEGISTRO)
        {
            // A null argument yields a parameter typed as decimal with no value, so the procedure
            // receives NULL.
            var rEGISTROParameter = rEGISTRO.HasValue ?
                new ObjectParameter("REGISTRO", rEGISTRO) :
                new ObjectParameter("REGISTRO", typeof(decimal));
    
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("USP_UPD_SOLDEVEL_UPLOAD", rEGISTROParameter);
        }


        public DbEndpointEntityModel(string connectionString) : base(connectionString) { }

      
        public static DbEndpointEntityModel CreateContext()
        {

            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();

            entityBuilder.Provider = "System.Data.SqlClient";

            entityBuilder.Metadata = @"res://*/DBEndpointEntityModel.csdl|res://*/DBEndpointEntityModel.ssdl|res://*/DBEndpointEntityModel.msl";

            // The SQL Server connection string is read from the loaded service config, not from
            // the application config.
            entityBuilder.ProviderConnectionString = Utilitarios.GetSQLConnectionString(ConnectedService.serviceConfig, "EndpointSQLServer");

            return new DbEndpointEntityModel(entityBuilder.ConnectionString);
        }

    }

}
