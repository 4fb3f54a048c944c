/*
 * Holds the current, minimum and maximum Z positions and exposes three lazily built commands. Each
 * command forwards its parameter to an abstract method that a concrete stage implements.
 */
using System.Windows.Input;
using GeneralServices;

namespace CalsaLin
{
    /* Description: Base class for motorized Z stage controller. */
    public abstract class ZStageBase : MicroscopeComponentBase
    {
        public ZStageBase(IMicroscope microscope) : base(microscope)
        {
            // DeviceType is assigned before Name is copied from the base Type property.
            DeviceType = "Z Stage Controller";
            Name = Type;
        }

        private double _currentZPosition;
        public double CurrentZPosition
        {
            get => _currentZPosition;
            set => SetAndNotify(ref _currentZPosition, value);
        }

        /// <summary>
        /// MinZ and MaxZ have protected setters, so only subclasses update them, while
        /// CurrentZPosition can be set from outside.
        /// </summary>
        private double _minZ;
        public double MinZ
        {
            get => _minZ;
            protected set => SetAndNotify(ref _minZ, value);
        }

        private double _maxZ;
        public double MaxZ
        {
            get => _maxZ;
            protected set => SetAndNotify(ref _maxZ, value);
        }

        private ICommand? _setAbsZCommand;
        /// <summary>
        /// Created on first access through ??= and reused after that. The command parameter is
        /// passed on as object, and the bool result is discarded.
        /// </summary>
        [Loggable(Message = "ZStageBase : Command Z position to absolute position", Severity = LoggingSeverity.Informational)]
        public ICommand SetAbsZCommand => _setAbsZCommand ??= new RelayCommand((param) => SetAbsZPosition(param));

        private ICommand? _moveZCommand;
        [Loggable(Message = "ZStageBase : Command Z to move relative position", Severity = LoggingSeverity.Informational)]
        public ICommand MoveZCommand => _moveZCommand ??= new RelayCommand((param) => MoveZPosition(param));

        private ICommand? _resetControllerCommand;
        /// <summary>
        /// Ignores the command parameter.
        /// </summary>
        [Loggable(Message = "XYStageBase : Software Reset Z controller", Severity = LoggingSeverity.Informational)]
        public ICommand ResetControllerCommand => _resetControllerCommand ??= new RelayCommand((_) => ResetController());

        /// <summary>
        /// Position arguments arrive as object from command parameters, so implementations must
        /// convert them themselves.
        /// </summary>
        public abstract bool SetAbsZPosition(object z);
        public abstract bool MoveZPosition(object z);
        public abstract void ResetController();
    }
}
