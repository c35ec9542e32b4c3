/*
 * Picks a concrete programming engine from the interface type in the task options, then forwards
 * calls to it and relays its events to callers. ProgrammingStrategyFactory must run first: it
 * validates the luminaire data and options, creates the engine, and subscribes private handlers
 * that re-raise the engine's events and log messages on this object. ScanForECGs,
 * StartProgramming, StopProgramming, ForceProgramming and UpdateProductionFileData then delegate
 * to that engine. The stored engine is the only shared state, and a factory call that fails
 * validation leaves it null. CanForce records whether the engine supports forced programming.
 */
using System;
using System.Collections.Generic;
using RentaVik.Common;
using RentaVik.XmlData;
using RentaVik.ProgrammingCommon;

namespace RentaVik.ProgrammingEngines
{
    public class GeneralProgrammingEngine : IProgrammingEngineEvents
    {
        /// <summary>
        /// Null until ProgrammingStrategyFactory succeeds; each public operation either checks it
        /// or uses ?., so calls made before setup do nothing or report an error.
        /// </summary>
        private IProgrammingEngineCore ProgrammingEngineStrategy = null;
        public event Action OnEcgProgrammingStarted;
        public event Action OnProgrammingThreadFinished;
        public event Action<int> OnDetectedEcgUpdated;
        /// <summary>
        /// Raised only by StartProgramming itself, never forwarded from the engine.
        /// </summary>
        public event Action<int> OnExpectedEcgUpdated;
        public event Action<int> OnProgressUpdated;
        public event Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated;
        public event Action<ProgrammingErrorsEnum, string> OnCriticalError;
        public event Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate;
        public event Action OnProgrammingSuccessful;
        /// <summary>
        /// Receives either a text key such as "tConfigErrorNoEcg" or a literal message when setup
        /// or a call cannot proceed.
        /// </summary>
        public event Action<string> OnReportError;
        public event Action<FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors;
        public event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning;
        public event EventHandler<LogEventArgs> OnLog;
        public event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;
        /// <summary>
        /// Used by Handler_OnLog, so engine log messages reach listeners with this object as the
        /// sender.
        /// </summary>
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        /// <summary>
        /// Set by ProgrammingStrategyFactory to whether the chosen engine implements
        /// IProgrammingEngineForceProgramming; ForceProgramming does nothing while it is false.
        /// </summary>
        public bool CanForce
        { 
            get; set; 
        }

        public GeneralProgrammingEngine()
        {

        }

        /// <summary>
        /// This handler and the similar ones below re-raise an engine event unchanged, so
        /// subscribers only need to attach to this object.
        /// </summary>
        private void HandlerOnProgrammingThreadFinished()
        {
            OnProgrammingThreadFinished?.Invoke();
        }

        private void HandlerOnDetectedEcgUpdated(int arg)
        {
            OnDetectedEcgUpdated?.Invoke(arg);
        }

        private void HandlerOnProgressUpdated(int arg)
        {
            OnProgressUpdated?.Invoke(arg);
        }

        private void HandlerOnCurrentStatusUpdated(ProgrammingMessagesEnum arg, string str)
        {
            OnCurrentStatusUpdated?.Invoke(arg, str);
        }

        private void HandlerOnCriticalError(ProgrammingErrorsEnum arg, string str)
        {
            OnCriticalError?.Invoke(arg, str);
        }

        private void HandlerOnProgrammedSerialsUpdate(List<ProgrammedEcgData> arg)
        {
            OnProgrammedSerialsUpdate?.Invoke(arg);
        }

        private void HandlerOnProgrammingSuccessful()
        {
            OnProgrammingSuccessful?.Invoke();
        }

        /// <summary>
        /// Keeps the engine's original sender instead of substituting this object;
        /// HandlerUserConfirmation does the same.
        /// </summary>
        private void HandlerOnMissingPermissions(object source, MissinPermissionsEventArgs arg)
        {
            OnEcgPermissionWarning?.Invoke(source, arg);
        }

        private void HandlerUserConfirmation(object sender, ProgrammingUserQueryEventArgs e)
        {
            UserConfirmation?.Invoke(sender, e);
        }

        /// <summary>
        /// Silently ignored when no engine has been created yet.
        /// </summary>
        public void UpdateProductionFileData(string dataId, string value, int instance)
        {
            ProgrammingEngineStrategy?.UpdateProductionFileData(dataId, value, instance);
        }

        /// <summary>
        /// Returns true only when an engine was created and wired up; after any false return the
        /// strategy is null, so StartProgramming then returns NullProgrammingEngine.
        /// </summary>
        public bool ProgrammingStrategyFactory(LuminaireDescriptionData lumData, ProgrammingTaskOption Options)
        {
            // Cleared first so that a failed call never leaves an engine from an earlier
            // successful call in place.
            ProgrammingEngineStrategy = null;

            if (lumData == null)
            {
                ProgrammingEngineStrategy = null;
                return false;
            }

            // Called before the option checks, so it runs even when the method later returns
            // false.
            lumData.CopyMetadataPasswordData();
            
            // A missing interface and an empty ECG list both report the same key.
            if (Options.SelectedPI == null)
            {
                OnReportError?.Invoke("tConfigErrorNoEcg");
                ProgrammingEngineStrategy = null;
                return false;
            }

            if (lumData.ECGDescriptions.ECGDescription.Count == 0)
            {
                OnReportError?.Invoke("tConfigErrorNoEcg");
                ProgrammingEngineStrategy = null;
                return false;
            }

            // NFC needs exactly one ECG description; zero was already rejected above, so this
            // catches two or more.
            if (Options.SelectedPI.Type == ProgrammingInterfaceType.NFC && lumData.ECGDescriptions.ECGDescription.Count != 1)
            {
                OnReportError?.Invoke("tConfigErrorNfcMultiEcg");
                ProgrammingEngineStrategy = null;
                return false;
            }

            // Any other interface type leaves the strategy null, which is reported below as having
            // no programming interface.
            switch (Options.SelectedPI.Type)
            {
                case ProgrammingInterfaceType.DALI:
                    ProgrammingEngineStrategy = new DaliProgrammingEngine();
                    break;
                case ProgrammingInterfaceType.NFC:
                    ProgrammingEngineStrategy = new NfcProgrammingEngine();
                    break;
                case ProgrammingInterfaceType.OTB:
                    ProgrammingEngineStrategy = new OTProgrammingEngine();
                    break;
                case ProgrammingInterfaceType.OneToTen:
                    ProgrammingEngineStrategy = new ProgrammingEngineOneToTen();
                    break;
            }

            if (ProgrammingEngineStrategy == null)
            {
                OnReportError?.Invoke("tConfigErrorNoProgrammingInterface");
                return false;
            }

            // The handlers turn each of the new engine's events into the matching event on this
            // object.
            ProgrammingEngineStrategy.OnProgrammingThreadFinished += HandlerOnProgrammingThreadFinished;
            ProgrammingEngineStrategy.OnDetectedEcgUpdated += HandlerOnDetectedEcgUpdated;
            ProgrammingEngineStrategy.OnProgressUpdated += HandlerOnProgressUpdated;
            ProgrammingEngineStrategy.OnCurrentStatusUpdated += HandlerOnCurrentStatusUpdated;
            ProgrammingEngineStrategy.OnProgrammedSerialsUpdate += HandlerOnProgrammedSerialsUpdate;
            ProgrammingEngineStrategy.OnProgrammingSuccessful += HandlerOnProgrammingSuccessful;
            ProgrammingEngineStrategy.OnCriticalError += HandlerOnCriticalError;
            ProgrammingEngineStrategy.OnFamilyProgrammingShowErrors += HandlerOnFamilyProgrammingShowErrors;
            ProgrammingEngineStrategy.OnEcgProgrammingStarted += HandlerOnEcgProgrammingStarted;
            ProgrammingEngineStrategy.OnEcgPermissionWarning += HandlerOnMissingPermissions;
            ProgrammingEngineStrategy.UserConfirmation += HandlerUserConfirmation;
            ((ILogger)ProgrammingEngineStrategy).OnLog += Handler_OnLog;
            CanForce = ProgrammingEngineStrategy is IProgrammingEngineForceProgramming;

            return true;
        }

        /// <summary>
        /// Repackages the engine's log event with this object as the sender, unlike the forwarders
        /// that keep the original sender.
        /// </summary>
        private void Handler_OnLog(object sender, LogEventArgs e)
        {
            Log(e.Source, e.Severity, e.Destination, e.Message);
        }

        private void HandlerOnEcgProgrammingStarted()
        {
            OnEcgProgrammingStarted?.Invoke();
        }

        private void HandlerOnFamilyProgrammingShowErrors(FamilyProgrammingMessagesContainer obj)
        {
            OnFamilyProgrammingShowErrors?.Invoke(obj);
        }

        /// <summary>
        /// Returns null and reports an error when called before a successful
        /// ProgrammingStrategyFactory; otherwise it returns the engine's scan result as is.
        /// </summary>
        public List<EcgInformation> ScanForECGs(ProgrammingInterfaceBase pi)
        {

            if (ProgrammingEngineStrategy == null)
            {
                OnReportError?.Invoke("Programming Engine not defined yet.");
                return null;
            }
            return ProgrammingEngineStrategy.ScanForECGs(pi);
        }

        /// <summary>
        /// TaskOptions.SelectedPI is dereferenced below, so it must be non-null whenever an engine
        /// exists.
        /// </summary>
        public ProgrammingErrorsEnum StartProgramming(LuminaireDescriptionData ecgData, ProgrammingTaskOption TaskOptions)
        {
            if(ProgrammingEngineStrategy == null)
            {
                OnReportError?.Invoke("Currrent Programming Interface is not compatible with this ECG.");
                return ProgrammingErrorsEnum.NullProgrammingEngine;
            }

            // Announces the expected ECG count before programming: DALI sends 0, NFC sends
            // BoxProgrammingEcgNumber, OTB sends 1, and OneToTen raises nothing.
            if (TaskOptions.SelectedPI.Type == ProgrammingInterfaceType.DALI)
                OnExpectedEcgUpdated?.Invoke(0);
            else if (TaskOptions.SelectedPI.Type == ProgrammingInterfaceType.NFC)
                OnExpectedEcgUpdated?.Invoke(TaskOptions.BoxProgrammingEcgNumber);
            else if (TaskOptions.SelectedPI.Type == ProgrammingInterfaceType.OTB)
                OnExpectedEcgUpdated?.Invoke(1);


            // The engine's result goes straight back to the caller.
            return ProgrammingEngineStrategy.Start_Programming(ecgData, TaskOptions);

        }

        /// <summary>
        /// Does nothing when no engine exists.
        /// </summary>
        public void StopProgramming()
        {
            ProgrammingEngineStrategy?.Stop_Programming();
        }

        /// <summary>
        /// Runs only when CanForce is true; the as-cast with ?. still skips an engine without the
        /// interface if CanForce was set from outside.
        /// </summary>
        public void ForceProgramming()
        {
            if(CanForce)
                (ProgrammingEngineStrategy as IProgrammingEngineForceProgramming)?.Force_Programming();
        }
    }
}
