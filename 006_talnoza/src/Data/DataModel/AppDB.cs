/*
 * Defines the application entity: a text field AppName and a DetalleDic collection of DicDB
 * children linked back through their DicFkApp field.
 */
using System;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataModel
{
    public class AppDB:Entity
    {
        public AppDB(){
            this.name = "AppDB";
            this.addField(fieldTypes.TEXT,"AppName", true, true, false);
            (this["AppName"] as stringFieldDef).size = 500;
            // DetalleDic is a CHILDS field, so StructInfo.CreateTable gives it no column. New
            // children come from new_DicDB.
            this.addField(fieldTypes.CHILDS,"DetalleDic", false, false, false);
            (this["DetalleDic"] as Childs).parent = this;
            (this["DetalleDic"] as Childs).childsEntityType = "DicDB";
            (this["DetalleDic"] as Childs).childsEntityFKey = "DicFkApp";
            (this["DetalleDic"] as Childs).NewItem = new NewItemChildFactory( new_DicDB ); 
        }
        
        public string AppName{
            get { return (this["AppName"] as stringField).value; }
            set { (this["AppName"] as stringField).value = value; }
        }
        
        /// <summary>
        /// Creates the child by type name through the base class instead of with new, so the object
        /// comes from the driver's entity factory.
        /// </summary>
        public DicDB new_DicDB()
        {
           return (DicDB)base.NewObjectByType("DicDB");
        }

        public Childs DetalleDic{
            get { return (this["DetalleDic"] as Childs); }
        }
    
        public override Object clone(){
            return this.clone(new AppDB());
        }
        
        public override  Object clone(Object newobject){
            return base.clone(newobject);
        }
    }
}
