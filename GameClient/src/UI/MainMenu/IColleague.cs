namespace GameClient.UI.MainMenu

{
    /// <summary>
    /// Receives info forwarded by a mediator.
    /// </summary>
    public interface IColleague<ExchangedInfoTypeT>
    {
        // The Mediator calls the Colleague's Notify method from its 
        // Send method.
        // The Colleague must know its colleagues.
        void Notify(ExchangedInfoTypeT info);
    }
}
