public partial class i_patch_master
{
    protected global::System.Web.UI.WebControls.Label lbler;
    protected global::System.Web.UI.WebControls.GridView gvPatch;
}
