using System;

namespace Caltafen
{
    public class CDataChild : baseObject, IChild
    {
        #region IChild Members

        /// <summary>
        /// Fixed as CData for every instance, so callers can switch on Type without a type check.
        /// </summary>
        public childTypes Type
        {
            get { return childTypes.CData; }
        }

        /// <summary>
        /// Get Content from this node.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Reference to not using {}
        /// </summary>
        public bool NoBlock { get; set; }

        #endregion
    }
}
