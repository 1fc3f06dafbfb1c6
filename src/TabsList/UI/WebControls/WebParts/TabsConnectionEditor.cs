/*
 * Gives the shared list editor a fixed control ID and the title "Tabs Connection" for the tabs web
 * part.
 */
using System.Web.UI.WebControls;
using GALVEVIK.SPS.JQueryLists;

namespace TabsList.UI.WebControls.WebParts
{
    public class TabsConnectionEditor : ConnectionEditor
    {

        public TabsConnectionEditor()
        {
            this.ID = "ACEditor";
            this.Title = "Tabs Connection";
        }

        }
}
