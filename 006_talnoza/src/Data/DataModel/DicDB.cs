/*
 * Defines the SQL dictionary entity, which holds an engine name and dictionary text tied to an
 * application and to a connection. It is the child type behind both AppDB.DetalleDic and
 * CnnDB.DetalleDic, reached through DicFkApp and DicFkCnn respectively.
 */
using System;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataModel
{
    public class DicDB:Entity
    {
        public DicDB(){
            this.name = "DicDB";
            this.addField(fieldTypes.TEXT,"DicEngine", true, false, false);
            (this["DicEngine"] as stringFieldDef).size = 50;
            // Both foreign keys point at the sys_pk field of their target entity.
            this.addField(fieldTypes.ENTITY,"DicFkApp", true, false, false);
            (this["DicFkApp"] as entityFieldDef).entity = "AppDB";
            (this["DicFkApp"] as entityFieldDef).keyfield = "sys_pk";
            this.addField(fieldTypes.ENTITY,"DicFkCnn", false, true, false);
            (this["DicFkCnn"] as entityFieldDef).entity = "CnnDB";
            (this["DicFkCnn"] as entityFieldDef).keyfield = "sys_pk";
            // DicData takes up to 32000 characters, by far the widest text field in these three
            // entities.
            this.addField(fieldTypes.TEXT,"DicData", false, false, false);
            (this["DicData"] as stringFieldDef).size = 32000;
        }
        
        public string DicEngine{
            get { return (this["DicEngine"] as stringField).value; }
            set { (this["DicEngine"] as stringField).value = value; }
        }
        
        /// <summary>
        /// Like CnnDB.Fk_App, these getters cast with as, so a value of another entity type reads
        /// as null.
        /// </summary>
        public AppDB DicFkApp{
            get {
                   return (this["DicFkApp"] as entityField).value as AppDB;
            }
            set {
                   (this["DicFkApp"] as entityField).value = value;
            }
        }
        
        public CnnDB DicFkCnn{
            get {
                   return (this["DicFkCnn"] as entityField).value as CnnDB;
            }
            set {
                   (this["DicFkCnn"] as entityField).value = value;
            }
        }
        
        public string DicData{
            get { return (this["DicData"] as stringField).value; }
            set { (this["DicData"] as stringField).value = value; }
        }
        
        public override Object clone(){
            return this.clone(new DicDB());
        }
        
        public override  Object clone(Object newobject){
            return base.clone(newobject);
        }
    }
}
