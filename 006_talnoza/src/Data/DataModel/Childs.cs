using System;
using System.Collections;
using System.Collections.Generic;

namespace talnoza.Data.DataModel
{
    /// <summary>
    /// Crea un nuevo elemento hijo (p.ej. AppDB.new_DicDB).
    /// </summary>
    public delegate Entity NewItemChildFactory();

    /// <summary>
    /// Crea una entidad por su nombre (p.ej. Driver.GetEntityObject).
    /// </summary>
    public delegate object EntityFactory(string EntityName);

    /// <summary>
    /// Niveles de carga de una entidad.
    /// </summary>
    public enum loadLevel
    {
        /// <summary>Sólo los campos propios; las ligas quedan con su llave.</summary>
        EntityOnly = 0,
        /// <summary>Campos propios y entidades ligadas.</summary>
        LinkedOnly = 1,
        /// <summary>Campos propios, ligadas e hijos.</summary>
        WithChildrens = 2,
        /// <summary>Como WithChildrens, y de las ligadas y los hijos también sus ligas.</summary>
        Advanced = 3
    }

    /// <summary>
    /// Campo que reúne los registros de otra entidad (childsEntityType) cuya liga childsEntityFKey
    /// apunta a la entidad padre. No es una columna.
    /// </summary>
    public class Childs : IField, IEnumerable<Entity>
    {
        private List<Entity> items = new List<Entity>();

        public Childs(string name)
        {
            this.name = name;
        }

        public string name { get; private set; }
        public fieldTypes type { get { return fieldTypes.CHILDS; } }
        public bool required { get; set; }
        public bool indexed { get; set; }
        public bool unique { get; set; }

        public Entity parent { get; set; }
        public string childsEntityType { get; set; }
        public string childsEntityFKey { get; set; }
        public NewItemChildFactory NewItem { get; set; }

        public int count
        {
            get { return items.Count; }
        }

        public Entity this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>
        /// Agrega un hijo y liga su campo childsEntityFKey al padre.
        /// </summary>
        public void add(Entity item)
        {
            if (parent != null && !string.IsNullOrEmpty(childsEntityFKey) && item.Contains(childsEntityFKey))
            {
                entityField fk = item[childsEntityFKey] as entityField;
                if (fk != null) fk.value = parent;
            }
            items.Add(item);
        }

        public bool remove(Entity item)
        {
            return items.Remove(item);
        }

        public void clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Nuevo hijo con NewItem, o por el tipo de los hijos mediante la fábrica del padre.
        /// </summary>
        public Entity newChild()
        {
            if (NewItem != null) return NewItem();
            if (parent != null) return parent.NewObjectByType(childsEntityType) as Entity;
            return null;
        }

        public object getValue() { return items; }

        public void setValue(object value)
        {
            items.Clear();
            IEnumerable<Entity> list = value as IEnumerable<Entity>;
            if (list != null) foreach (Entity e in list) add(e);
        }

        public IField clone()
        {
            Childs c = (Childs)MemberwiseClone();
            c.items = new List<Entity>();
            foreach (Entity e in items) c.items.Add((Entity)e.clone());
            return c;
        }

        public IEnumerator<Entity> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
