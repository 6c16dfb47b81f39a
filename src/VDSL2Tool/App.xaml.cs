namespace VDSL2Tool
{
    public partial class App
    {
    }
}
