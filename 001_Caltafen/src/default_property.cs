/*
 * Plain record of a named value that also flags whether it is constant.
 */
namespace Caltafen
{
    class default_property
    {
        public string name { get; set; }

        public string value { get; set; }

        public bool is_constant { get; set; }
    }
}
