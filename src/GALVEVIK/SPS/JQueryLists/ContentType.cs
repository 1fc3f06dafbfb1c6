using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace GALVEVIK.SPS.JQueryLists
{
    /// <summary>
    /// Type of content for for BaseList webpart content
    /// </summary>
    public enum ContentType
    {
        /// <summary>
        /// Template follows as 1; the explicit 0 fixes both values.
        /// </summary>
        ListField=0,
        Template,
    };
}
