using Belrabex.Utilities;

namespace Agent.Core.SystemStates
{
    public class SystemStateService
    {
        //Als de UI en de service allemaal gebruik zouden maken van de .Instance
        //dan zouden ze elk een andere state hebben, daarom de Singleton.
        public static readonly SystemStateService Singleton = new SystemStateService();
        //Onze state zal nooit null kunnen zijn
        //(publieke getters dus moeten nooit null zijn!)
        private readonly SystemState _state;

        /// <summary>
        /// The constructor is private, so the static Singleton field holds the only instance and
        /// every caller of GetCurrentState shares one SystemState.
        /// </summary>
        private SystemStateService()
        {
            if (_state == null)
                _state = new SingletonFactory().CreateInstance<SystemState>();
        }

        public SystemState GetCurrentState()
        {
            return _state;
        }
    }
}
