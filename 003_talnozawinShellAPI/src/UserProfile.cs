/*
 * Plain data for a user profile and its linked clients, each client holding an address and a map
 * from account ids to integers. ClienteDeCuentaTimbrado finds the client that owns a given account
 * id by searching those maps.
 */
using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    public class UserProfile
    {
        public string Name { get; set; }
        public string GUID { get; set; }
        public string Mobile { get; set; }
        public string Mail { get; set; }
        public Dictionary<string,ClienteTalnoza> Clientes { get; set; }

        /// <summary>
        /// Starts with an empty dictionary so lookups work on a new profile.
        /// </summary>
        public UserProfile()
        {
            Clientes = new Dictionary<string,ClienteTalnoza>();
        }
        /// <summary>
        /// Returns the first client, in dictionary enumeration order, whose CuentasTimbrado has
        /// id_cta as a key; null when Clientes is null or nothing matches. Each client's
        /// CuentasTimbrado must be non-null.
        /// </summary>
        public ClienteTalnoza ClienteDeCuentaTimbrado(string id_cta)
        {
            if (this.Clientes == null)
            {
                return null;
            }

            foreach (ClienteTalnoza cliente in this.Clientes.Values)
            {
                if (cliente.CuentasTimbrado.ContainsKey(id_cta))
                {
                    return cliente;
                }
            }

            return null;
        }
    }

    public class ClienteTalnoza
    {
        public string NIC { get; set; }
        public string Nombre { get; set; }
        public string RFC { get; set; }
        public string Telefonos { get; set; }
        public string Nombre_Comercial { get; set; }
        public string WebSite { get; set; }
        public int sys_pk { get; set; }
        public int Puntos { get; set; }

        public string Giro { get; set; }
        public int Distribuidor { get; set; }

        public InfoDomicilio Domicilio { get; set; }
        public Dictionary<string,int> CuentasTimbrado { get; set; }
        /// <summary>
        /// Joins NIC, RFC in brackets and Nombre; for example NIC "A1", RFC "X" and Nombre "N" give
        /// "A1 [X] N", and null parts become empty text.
        /// </summary>
        public override string ToString()
        {
            return NIC + " [" + RFC + "] " + Nombre;
        }
        /// <summary>
        /// Creates an empty address and account map so both can be used without null checks.
        /// </summary>
        public ClienteTalnoza()
        {
            Domicilio = new InfoDomicilio();
            CuentasTimbrado = new Dictionary<string, int>();
        }
    }

    public class InfoDomicilio
    {
        public string Pais { get; set; }
        public string Estado { get; set; }
        public string Ciudad { get; set; }
        public string Colonia { get; set; }
        public string Calle { get; set; }
        public string Num_interior { get; set; }
        public string Num_exterior { get; set; }
        public string Referencia { get; set; }
        public string CodPostal { get; set; }
    }
}
