using System.Collections.Generic;

using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// Gives out request ids, maps each command information to one instrument command, and holds
    /// ordinary commands that are to follow the one being answered.
    /// </summary>
    public class CommandMapper : ICommandMapper
    {
        private readonly Queue<IInstrumentCommand> _heldCommands = new Queue<IInstrumentCommand>();
        private int _lastRequestId;

        public int GetNextRequestId()
        {
            return ++_lastRequestId;
        }

        public IInstrumentCommand Map(ICommandInformation commandInformation)
        {
            return new InstrumentCommand(commandInformation);
        }

        /// <summary>
        /// Keeps the command until the engine asks for more commands after a reply.
        /// </summary>
        public void Hold(ICommandInformation commandInformation)
        {
            _heldCommands.Enqueue(Map(commandInformation));
        }

        public bool HasMoreCommands(out Queue<IInstrumentCommand> commands)
        {
            commands = new Queue<IInstrumentCommand>(_heldCommands);
            _heldCommands.Clear();
            return commands.Count > 0;
        }
    }
}
