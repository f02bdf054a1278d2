/*
 * Defines the entity for one saved connection: its name, settings text, owning application,
 * default flag and engine name. It also has a DetalleDic collection of DicDB children linked
 * through their DicFkCnn field. The typed properties read and write the named fields by casting
 * them to their field classes.
 */
using System;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataModel
{
    public class CnnDB:Entity
    {
        public CnnDB(){
            this.name = "CnnDB";
            // CnnName takes up to 500 characters and CnnSettings up to 2000; each size is set
            // right after its field is added.
            this.addField(fieldTypes.TEXT,"CnnName", true, true, false);
            (this["CnnName"] as stringFieldDef).size = 500;
            this.addField(fieldTypes.TEXT,"CnnSettings", true, false, false);
            (this["CnnSettings"] as stringFieldDef).size = 2000;
            // Fk_App refers to an AppDB row through the sys_pk key field.
            this.addField(fieldTypes.ENTITY,"Fk_App", true, false, false);
            (this["Fk_App"] as entityFieldDef).entity = "AppDB";
            (this["Fk_App"] as entityFieldDef).keyfield = "sys_pk";
            // As in AppDB, this CHILDS field gets no column when StructInfo creates the table.
            this.addField(fieldTypes.CHILDS,"DetalleDic", false, false, false);
            (this["DetalleDic"] as Childs).parent = this;
            (this["DetalleDic"] as Childs).childsEntityType = "DicDB";
            (this["DetalleDic"] as Childs).childsEntityFKey = "DicFkCnn";
            (this["DetalleDic"] as Childs).NewItem = new NewItemChildFactory( new_DicDB ); 
            this.addField(fieldTypes.LOGIC,"CnnDefault", false, false, false);
            this.addField(fieldTypes.TEXT,"CnnEngine", false, false, false);
            (this["CnnEngine"] as stringFieldDef).size = 50;
        }
        
        public string CnnName{
            get { return (this["CnnName"] as stringField).value; }
            set { (this["CnnName"] as stringField).value = value; }
        }
        
        public string CnnSettings{
            get { return (this["CnnSettings"] as stringField).value; }
            set { (this["CnnSettings"] as stringField).value = value; }
        }
        
        /// <summary>
        /// The getter casts with as AppDB, so a value of any other type reads as null.
        /// </summary>
        public AppDB Fk_App{
            get {
                   return (this["Fk_App"] as entityField).value as AppDB;
            }
            set {
                   (this["Fk_App"] as entityField).value = value;
            }
        }
        
        public DicDB new_DicDB()
        {
           return (DicDB)base.NewObjectByType("DicDB");
        }

        public Childs DetalleDic{
            get { return (this["DetalleDic"] as Childs); }
        }
    
        /// <summary>
        /// Exposed as bool?, so callers have to handle a null value and not just true or false.
        /// </summary>
        public bool? CnnDefault{
            get { return (this["CnnDefault"] as boolField).value; }
            set { (this["CnnDefault"] as boolField).value = value; }
        }
        
        public string CnnEngine{
            get { return (this["CnnEngine"] as stringField).value; }
            set { (this["CnnEngine"] as stringField).value = value; }
        }
        
        public override Object clone(){
            return this.clone(new CnnDB());
        }
        
        public override  Object clone(Object newobject){
            return base.clone(newobject);
        }
    }
}
