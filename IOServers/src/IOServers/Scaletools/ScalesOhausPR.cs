namespace IOServers.Scaletools
{
    /// <summary>
    /// Adapter for type "ohauspr": an OHAUS balance with the same print/tare/zero commands as the
    /// Ranger 2000, so it is ScalesRange2000 set up in the constructor (IOServer calls no init).
    /// </summary>
    public class ScalesOhausPR : ScalesRange2000
    {
        public ScalesOhausPR(configs cfg)
        {
            init(cfg);
        }
    }
}
