namespace GameClient.UI.MainMenu
{
    /// <summary>
    /// Relays info between colleagues.
    /// </summary>
    public interface IMediator<ExchangedInfoTypeT>
    {
        // The Mediator is responsible for notifying all colleagues 
        // in operation.
        void Send(
            ExchangedInfoTypeT info,
            IColleague<ExchangedInfoTypeT> sender );
    }
}
