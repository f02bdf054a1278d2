/*
 * Implements the data access driver for the tables that store connections, pairing an Access with
 * the entity types AppDB, CnnDB and DicDB. Initialize takes the manipulation, query and definition
 * objects from the Access and registers the three entities in a StructInfo. StructInfo then
 * creates or updates their tables through that definition object. Each entity built by
 * StructInfo.GetEntityObject gets the driver's GetEntityObject as its factory, so it can create
 * related entities by type name.
 */
using System;
using System.Collections.Generic;
using talnoza.Data.DataModel;
using talnoza.Data.DataAccess;

namespace talnoza.Data.DataModel.AccessDriver
{
	public class Driver : IDataAccessDriver
	{
		public talnoza.Data.DataModel.EntityFactory Factory { get; set; }

		private Access objAccess;
		private Manipulation objManipulation;
		private Query objQuery;

		public Driver() { }

		public Driver(Access access)
		{
			Initialize(access);
		}

        /// <summary>
        /// Builds a new StructInfo on each call, which discards any entities registered by an
        /// earlier call. With a null access, the manipulation, query and definition objects stay
        /// null.
        /// </summary>
        public void Initialize(Access access)
		{
			objStruct = new StructInfo(this);
			objManipulation = access != null ? access.getDataManipulation() : null;
			objQuery = access != null ? access.getDataQuery() : null;
			objStruct.Definition = access != null ? access.getDataDefinition() : null;
			objAccess = access;

            
            // These names must match the cases in StructInfo.GetEntityObject, because
            // CreateAllTables builds each table from the entity that method returns.
            objStruct.EntitiesInfo.Add("AppDB", new EntityInfo("AppDB", "AppDB"));
            objStruct.EntitiesInfo.Add("CnnDB", new EntityInfo("CnnDB", "CnnDB"));
            objStruct.EntitiesInfo.Add("DicDB", new EntityInfo("DicDB", "DicDB"));
            
        }

		public Access Access
		{
			get { return this.objAccess; }
		}

		public Manipulation Manipulation
		{
			get { return this.objManipulation; }
		}

		public Query Query
		{
			get { return this.objQuery; }
		}

		StructInfo objStruct;
		public IStructInfo Struct
		{
			get
			{
				return this.objStruct;
			}
		}

		public object GetEntityObject(string EntityName)
		{
			return (Entity)objStruct.GetEntityObject(EntityName);
		}

	}

	public class StructInfo : IStructInfo
	{
		IDataAccessDriver Drv;
		public Definition Definition;
		
		public Dictionary<string, EntityInfo> EntitiesInfo = new Dictionary<string, EntityInfo>();
		
		public StructInfo(IDataAccessDriver drv)
		{
			this.Drv = drv;
		}

		public bool CreateEnum(Enum E)
		{

			return Definition.createEnumTable(E);

		}

		public Dictionary<string, EntityInfo> getEntitiesInfo()
        {
            return this.EntitiesInfo;
		}

        public bool CreateDatabase(string name)
        {
			return this.Definition.createDatabase(name);

		}

		/// <summary>
		/// Creates the tables in the dictionary's enumeration order and returns false at the first
		/// failure. Tables created before that point are left in place.
		/// </summary>
		public bool CreateAllTables()
		{
			foreach (KeyValuePair<string, EntityInfo> item in EntitiesInfo)
			{
				if (!CreateTable(item.Value.name))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// CHILDS fields are left out of the column list. The link to the children is kept by an
		/// ENTITY field in the child entity, as DicDB does with DicFkApp and DicFkCnn.
		/// </summary>
		public bool CreateTable(Entity E)
		{
			List<Object> new_fields = new List<object>();

			foreach (IField itm in E)
			{
				if (itm.type != fieldTypes.CHILDS)
				{
					new_fields.Add(itm);
				}
			}

			if (!Definition.createTable(E.table)) { return false; }
			return Definition.addFields(E.table, new_fields);

		}
		
		/// <summary>
		/// Any name other than the three handled here gives null.
		/// </summary>
		internal Object GetEntityObject(string EntityName)
		{
			switch (EntityName)
			{
				case "AppDB":
					AppDB nAppDB = new AppDB();
					nAppDB.NewObjectbyType = Drv.GetEntityObject;
					return nAppDB;
				case "CnnDB":
					CnnDB nCnnDB = new CnnDB();
					nCnnDB.NewObjectbyType = Drv.GetEntityObject;
					return nCnnDB;
				case "DicDB":
					DicDB nDicDB = new DicDB();
					nDicDB.NewObjectbyType = Drv.GetEntityObject;
					return nDicDB;
			}

			return null;
		}

		/// <summary>
		/// Filters fields the same way as CreateTable, but calls update_table on the table before
		/// adding the fields.
		/// </summary>
		public bool UpdateTable(Entity E)
		{
			List<Object> new_fields = new List<object>();

			foreach (IField itm in E)
			{
				if (itm.type != fieldTypes.CHILDS)
				{
					new_fields.Add(itm);
				}
			}

			if (!Definition.update_table(E.table)) { return false; }
			return Definition.addFields(E.table, new_fields);

		}

		public bool CreateTable(string EntityName)
		{
			return CreateTable((Entity)GetEntityObject(EntityName));
		}

		public bool UpdateTable(string EntityName)
		{
			return UpdateTable((Entity)GetEntityObject(EntityName));
		}

		public bool logCommands
		{
			get { return Definition.logCommands; }
			set { Definition.logCommands = value; }
		}

		public List<String> Commands()
		{
			return this.Definition.Commands;
		}

	}
}
