namespace Etabs.Sdk
{
    /// <summary>A control: one check or job run on the open model.</summary>
    public interface IControl
    {
        ControlResult Run(ControlContext ctx);
    }
}
