/// <summary>
/// A network interface together with one of its properties (for example one gateway address of
/// the interface), as the gateway queries of the settings page pair them.
/// </summary>
public sealed class NicsPropsPair<TNic, TProps>
{
    private readonly TNic nics;
    private readonly TProps props;

    public NicsPropsPair(TNic nics, TProps props)
    {
        this.nics = nics;
        this.props = props;
    }

    public TNic Nics
    {
        get { return this.nics; }
    }

    public TProps Props
    {
        get { return this.props; }
    }
}
