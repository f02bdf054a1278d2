/*
 * Reads, writes and deletes entity rows through the Access's command builder, sharing the Access's
 * Transaction and TransactionLevel with begin, commit and rollback. Loading builds a query that
 * hides soft-deleted rows. loadEntity copies the first row into a dictionary, fill puts it into
 * the entity's fields, and loadRelated recurses into links and children according to the load
 * level. save wraps saveEntity in a transaction of its own when none is open. saveEntity sets the
 * system fields, writes an INSERT or UPDATE with positional parameters, then saves each child. The
 * public methods catch failures, store them through setException and return false.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Carga, guarda y borra entidades, y maneja la transacción del Access.
    /// Los registros con borrado lógico (sys_deleted) no se cargan.
    /// Un error deja la excepción en Access.LastException y devuelve false.
    /// </summary>
    public class Manipulation
    {
        /// <summary>
        /// Connection, Transaction and TransactionLevel are read and written on this shared Access,
        /// so several Manipulation objects over one Access work inside the same transaction.
        /// </summary>
        protected readonly Access access;

        public Manipulation(Access access)
        {
            this.access = access;
        }

        /// <summary>
        /// Goes through the Access's quoting; with the base version, sys_pk is written as "sys_pk".
        /// </summary>
        protected string q(string identifier)
        {
            return access.quote(identifier);
        }

        #region Transacción

        /// <summary>
        /// Inicia una transacción; un begin dentro de otra sólo cuenta un nivel más.
        /// </summary>
        public bool begin()
        {
            try
            {
                // Thrown inside the try so that a closed connection also ends as false with
                // LastException set.
                if (!access.Connected)
                    throw new InvalidOperationException("No hay una conexión abierta");
                // A database transaction is opened only when none is active, for example at the
                // start or after a rollback or disconnect cleared it. The level is reset to 0 so
                // the increment below makes it 1. Two nested begins give level 2 with a single
                // BeginTransaction.
                if (access.TransactionLevel == 0 || access.Transaction == null)
                {
                    access.Transaction = access.Connection.BeginTransaction();
                    access.TransactionLevel = 0;
                }
                access.TransactionLevel++;
                return true;
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return false;
            }
        }

        /// <summary>
        /// Confirma la transacción cuando se cierra el primer begin.
        /// </summary>
        public bool commit()
        {
            // With no transaction open, commit does nothing and returns true, so an extra commit
            // after the outermost one does not fail.
            if (access.Transaction == null)
                return true;
            try
            {
                // Each commit closes one level. At level 2 the first commit only drops the count
                // to 1; the second reaches 0 and sends the real commit.
                access.TransactionLevel--;
                if (access.TransactionLevel <= 0)
                {
                    // Transaction is cleared only after Commit succeeds; if Commit throws, it
                    // stays set, so a following rollback can still undo it.
                    DbTransaction tr = access.Transaction;
                    tr.Commit();
                    access.Transaction = null;
                    access.TransactionLevel = 0;
                    tr.Dispose();
                }
                return true;
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return false;
            }
        }

        /// <summary>
        /// Deshace la transacción completa, con todos sus niveles.
        /// </summary>
        public bool rollback()
        {
            // The shared state is cleared before Rollback runs, so even if Rollback throws, the
            // next begin starts a new transaction. The finally block disposes the old one in every
            // case.
            DbTransaction tr = access.Transaction;
            access.Transaction = null;
            access.TransactionLevel = 0;
            if (tr == null)
                return true;
            try
            {
                tr.Rollback();
                return true;
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return false;
            }
            finally
            {
                tr.Dispose();
            }
        }

        #endregion

        #region Carga

        /// <summary>
        /// Carga en la entidad el primer registro vigente de su tabla que cumple el filtro.
        /// </summary>
        /// <param name="entity">Entidad a llenar (sus valores anteriores se limpian).</param>
        /// <param name="where">Filtro SQL sobre las columnas de la tabla (vacío = sin filtro).</param>
        /// <param name="level">Qué más se carga: ligas, hijos.</param>
        /// <returns>true si se encontró el registro.</returns>
        public bool load(Entity entity, string where, loadLevel level)
        {
            return load(entity, where, null, level);
        }

        /// <summary>
        /// Como load(entity, where, level), con los valores del filtro como parámetros.
        /// </summary>
        public bool load(Entity entity, string where, Parameters parameters, loadLevel level)
        {
            // false means either that no row matched or that an error occurred. This class only
            // writes LastException and never clears it, so a value left there may come from an
            // earlier call.
            try
            {
                return loadEntity(entity, where, parameters, level);
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return false;
            }
        }

        private string selectSql(string table, string where)
        {
            // Example: table clientes with filter nombre=@n gives SELECT * FROM "clientes" WHERE
            // (nombre=@n) AND "sys_deleted"=0. The parentheses keep an OR in the filter from
            // bypassing the soft-delete check. An empty filter leaves only that check.
            string sql = "SELECT * FROM " + q(table) + " WHERE ";
            if (!string.IsNullOrWhiteSpace(where))
                sql += "(" + where + ") AND ";
            return sql + q("sys_deleted") + "=0";
        }

        private bool loadEntity(Entity entity, string where, Parameters parameters, loadLevel level)
        {
            // The row is copied and the reader closed before fill and loadRelated run, because
            // loadRelated sends its own commands on the same connection.
            Dictionary<string, object> row = null;
            using (DbCommand cmd = access.command(selectSql(entity.table, where), parameters))
            using (DbDataReader r = cmd.ExecuteReader())
            {
                // Only the first row is read. With no ORDER BY, which matching row comes first is
                // up to the database.
                if (r.Read())
                {
                    // Case-insensitive, so columns match field names regardless of how the
                    // database spells their case.
                    row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < r.FieldCount; i++)
                        row[r.GetName(i)] = r.GetValue(i);
                }
            }
            if (row == null)
                return false;
            fill(entity, row);
            loadRelated(entity, level);
            return true;
        }

        /// <summary>
        /// Limpia los campos de la entidad y les asigna los valores de la fila.
        /// </summary>
        private void fill(Entity entity, Dictionary<string, object> row)
        {
            // Fields with no matching column are set to null, and child collections are emptied,
            // so nothing from an earlier load remains.
            foreach (IField f in entity)
            {
                if (f.type == fieldTypes.CHILDS)
                {
                    ((Childs)f).clear();
                    continue;
                }
                object v;
                f.setValue(row.TryGetValue(f.name, out v) ? v : null);
            }
        }

        private void loadRelated(Entity entity, loadLevel level)
        {
            // EntityOnly stops here and LinkedOnly stops after the links. Any other level also
            // loads the children.
            if (level == loadLevel.EntityOnly)
                return;

            // Ligas: la entidad ligada se carga sólo con sus campos (con Advanced, también sus ligas).
            foreach (IField f in entity)
            {
                entityField ef = f as entityField;
                // Links with no key value or no entity type name are skipped and keep their
                // current value.
                if (ef == null || ef.key == null || string.IsNullOrEmpty(ef.entity))
                    continue;
                Entity linked = entity.NewObjectByType(ef.entity) as Entity;
                if (linked == null)
                    continue;
                Parameters p = new Parameters();
                p.add("pk", ef.key.Value);
                // With Advanced, the linked entity is loaded at LinkedOnly, so its own links come
                // in as EntityOnly: two levels deep at most. Any other level loads just its
                // fields. If the target is missing or soft-deleted, ef.value is left unchanged.
                if (loadEntity(linked, q("sys_pk") + "=@pk", p,
                        level == loadLevel.Advanced ? loadLevel.LinkedOnly : loadLevel.EntityOnly))
                    ef.value = linked;
            }

            if (level == loadLevel.LinkedOnly)
                return;

            // Hijos: registros de la entidad hija cuya liga apunta a esta entidad.
            foreach (IField f in entity)
            {
                Childs c = f as Childs;
                if (c == null)
                    continue;
                // Cleared before the checks below, so a collection with no template or no
                // foreign-key name ends up empty.
                c.clear();
                Entity template = c.newChild();
                if (template == null || string.IsNullOrEmpty(c.childsEntityFKey))
                    continue;
                // All rows are buffered first because the Advanced branch below runs further
                // commands, which cannot wait for this reader to close.
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                Parameters p = new Parameters();
                p.add("fk", entity.sys_pk);
                // Selects the live child rows whose foreign-key column equals this entity's
                // sys_pk, ordered by sys_pk.
                using (DbCommand cmd = access.command(selectSql(template.table, q(c.childsEntityFKey) + "=@fk")
                    + " ORDER BY " + q("sys_pk"), p))
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < r.FieldCount; i++)
                            row[r.GetName(i)] = r.GetValue(i);
                        rows.Add(row);
                    }
                }
                foreach (Dictionary<string, object> row in rows)
                {
                    // Each row gets a fresh child; the template above only supplies the table
                    // name.
                    Entity child = c.newChild();
                    fill(child, row);
                    c.add(child);
                    if (level == loadLevel.Advanced)
                    {
                        // Las demás ligas del hijo (la del padre ya apunta a esta entidad).
                        foreach (IField cf in child)
                        {
                            entityField ef = cf as entityField;
                            // The foreign-key link is skipped because it points back at the parent
                            // that is already loaded.
                            if (ef == null || ef.name == c.childsEntityFKey || ef.key == null || string.IsNullOrEmpty(ef.entity))
                                continue;
                            Entity linked = child.NewObjectByType(ef.entity) as Entity;
                            if (linked == null)
                                continue;
                            Parameters lp = new Parameters();
                            lp.add("pk", ef.key.Value);
                            // EntityOnly, so links of the child's links are not followed.
                            if (loadEntity(linked, q("sys_pk") + "=@pk", lp, loadLevel.EntityOnly))
                                ef.value = linked;
                        }
                    }
                }
            }
        }

        #endregion

        #region Escritura

        /// <summary>
        /// Guarda la entidad (alta si sys_pk es 0, si no actualización) y sus hijos, en una transacción
        /// propia si no hay una en curso. Al dar de alta se llenan sys_pk y sys_guid.
        /// </summary>
        public bool save(Entity entity)
        {
            // A transaction is opened and committed here only when none is open. Inside a caller's
            // transaction, a failure returns false without rolling back; the caller has to call
            // rollback.
            bool own = access.Transaction == null;
            try
            {
                if (own && !begin())
                    return false;
                saveEntity(entity);
                if (own && !commit())
                {
                    rollback();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                access.setException(ex);
                if (own) rollback();
                return false;
            }
        }

        private void saveEntity(Entity entity)
        {
            // A missing sys_guid gets a new one as 32 hex digits without hyphens.
            if (string.IsNullOrEmpty(entity.sys_guid))
                entity.sys_guid = Guid.NewGuid().ToString("N");
            DateTime now = DateTime.Now;
            // Drops the fraction of a second, so 10:15:30.750 becomes 10:15:30. The creation time
            // and the timestamp of a new record are then the same value.
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            // Any sys_pk of 0 or below counts as a new record.
            bool isNew = entity.sys_pk <= 0;
            if (isNew)
                entity.sys_dtcreated = now;
            entity.sys_timestamp = now;
            // sys_lock and sys_deleted get a default only when they are unset, so existing values
            // are kept.
            if ((entity["sys_lock"] as intField).value == null)
                entity.sys_lock = 0;
            // The version starts at 1 on insert and goes up by one on each update, for example
            // from 3 to 4.
            entity.sys_recver = isNew ? 1 : entity.sys_recver + 1;
            if ((entity["sys_deleted"] as boolField).value == null)
                entity.sys_deleted = false;

            List<string> cols = new List<string>();
            Parameters p = new Parameters();
            // Parameters are named by position to match cols. If the fields are sys_guid and
            // nombre, they become @p0 and @p1. sys_pk and child collections are never written as
            // columns.
            foreach (IField f in entity)
            {
                if (f.type == fieldTypes.CHILDS || f.name.Equals("sys_pk", StringComparison.OrdinalIgnoreCase))
                    continue;
                p.add("p" + cols.Count, f.getValue());
                cols.Add(f.name);
            }

            if (isNew)
            {
                List<string> names = new List<string>();
                List<string> values = new List<string>();
                for (int i = 0; i < cols.Count; i++)
                {
                    names.Add(q(cols[i]));
                    values.Add("@p" + i);
                }
                // Example: INSERT INTO "clientes" ("sys_guid", "nombre") VALUES (@p0, @p1).
                string sql = "INSERT INTO " + q(entity.table) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values) + ")";
                using (DbCommand cmd = access.command(sql, p))
                    cmd.ExecuteNonQuery();
                // Runs right after the INSERT on the same connection and transaction, so it
                // returns the key of this insert, which is converted to int and stored in sys_pk.
                using (DbCommand cmd = access.command(access.LastInsertIdSql, null))
                    entity.sys_pk = Convert.ToInt32(cmd.ExecuteScalar());
            }
            else
            {
                List<string> sets = new List<string>();
                for (int i = 0; i < cols.Count; i++)
                    sets.Add(q(cols[i]) + "=@p" + i);
                // The name pk cannot collide with the positional names p0, p1 and so on.
                p.add("pk", entity.sys_pk);
                string sql = "UPDATE " + q(entity.table) + " SET " + string.Join(", ", sets) + " WHERE " + q("sys_pk") + "=@pk";
                using (DbCommand cmd = access.command(sql, p))
                {
                    // No affected row raises an exception, so save returns false and, if it owns
                    // the transaction, rolls it back.
                    if (cmd.ExecuteNonQuery() <= 0)
                        throw new Exception("No existe el registro " + entity.sys_pk + " en '" + entity.table + "'");
                }
            }

            // Children are saved after the parent, so a new parent already has its sys_pk. Each
            // child's foreign-key field is pointed at the parent, and the recursion also reaches
            // grandchildren.
            foreach (IField f in entity)
            {
                Childs c = f as Childs;
                if (c == null)
                    continue;
                foreach (Entity child in c)
                {
                    entityField fk = string.IsNullOrEmpty(c.childsEntityFKey) ? null : child[c.childsEntityFKey] as entityField;
                    if (fk != null)
                        fk.value = entity;
                    saveEntity(child);
                }
            }
        }

        /// <summary>
        /// Borrado lógico: marca sys_deleted en el registro sys_pk de la tabla de la entidad.
        /// </summary>
        public bool delete(string entityName, int sys_pk)
        {
            Parameters p = new Parameters();
            // Soft delete also moves sys_timestamp to the current time. Like remove, it uses the
            // entity name as the table name.
            p.add("ts", DateTime.Now);
            p.add("pk", sys_pk);
            return run("UPDATE " + q(entityName) + " SET " + q("sys_deleted") + "=1, " + q("sys_timestamp") + "=@ts WHERE " + q("sys_pk") + "=@pk",
                p, entityName, sys_pk);
        }

        /// <summary>
        /// Borrado físico del registro sys_pk de la tabla de la entidad.
        /// </summary>
        public bool remove(string entityName, int sys_pk)
        {
            Parameters p = new Parameters();
            p.add("pk", sys_pk);
            // Physical delete of the row. Neither this nor delete opens a transaction; they run
            // inside the Access's transaction only if one is already open.
            return run("DELETE FROM " + q(entityName) + " WHERE " + q("sys_pk") + "=@pk", p, entityName, sys_pk);
        }

        private bool run(string sql, Parameters p, string table, int sys_pk)
        {
            try
            {
                using (DbCommand cmd = access.command(sql, p))
                {
                    // Example: delete("clientes", 7) with no row 7 returns false, and
                    // LastException holds "No existe el registro 7 en 'clientes'".
                    if (cmd.ExecuteNonQuery() <= 0)
                        throw new Exception("No existe el registro " + sys_pk + " en '" + table + "'");
                }
                return true;
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return false;
            }
        }

        #endregion
    }
}
