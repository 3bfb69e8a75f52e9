/*
 * Singleton entry point that creates the players, connects the DInputSource and XInputSource
 * device sources to them through one shared DeviceDispatcher, and drives polling, suspend and
 * resume for every player. Init must run before the other methods, because they all use the
 * Players array it creates.
 */
namespace DalriNo
{
    using global::DalriNo.dinput;
    using global::DalriNo.platform;
    using global::DalriNo.xinput;

    public class DalriNo
    {
        private static DalriNo _instance;
        private readonly object _syncRootTask = new object();
        internal PlayerInterface[] Players;
        private EventFlinger _eventFlinger;
        private int _pollPeriod;
        private TimerImpl _pollTimer;

        private DalriNo()
        {
        }

        public static DalriNo GetInstance()
        {
            return _instance ?? (_instance = new DalriNo());
        }

        /// <summary>
        /// Players get ids 1 to maxPlayers and share one DeviceDispatcher built over the Players
        /// array. A source whose Init fails is logged and left out. The device listener is set only
        /// after the sources are added. No polling timer starts here; Resume starts it when
        /// pollPeriod is above 0.
        /// </summary>
        public void Init(AppInfo info, int maxPlayers, int pollPeriod = 0)
        {
            Statistic.SendStatistic(info);
            this._pollPeriod = pollPeriod;
            this.Players = new PlayerInterface[maxPlayers];
            DeviceDispatcher deviceDispatcher = new DeviceDispatcher(this.Players);
            for (int i = 0; i < maxPlayers; i++)
            {
                this.Players[i] = new PlayerInterface(i + 1, deviceDispatcher);
                this.Players[i].Init();
            }
            this._eventFlinger = EventFlinger.GetInstance();
            DeviceManager deviceManager = DeviceManager.GetInstance();
            deviceManager.Init();
            foreach (IDeviceSource source in new IDeviceSource[] { new DInputSource(), new XInputSource() })
            {
                if (!source.Init())
                {
                    NDebug.WriteLine("Input source init faild! Ignored.");
                }
                else
                {
                    deviceManager.AddDeviceSource(source);
                }
            }
            deviceManager.SetDeviceListener(deviceDispatcher);
        }

        /// <summary>
        /// Does nothing when the period is 0 or less. The lock and the null check keep at most one
        /// timer running.
        /// </summary>
        private void StartAutoPoll()
        {
            if (this._pollPeriod <= 0)
            {
                return;
            }
            lock (this._syncRootTask)
            {
                if (this._pollTimer == null)
                {
                    this._pollTimer = TimerImpl.StartTimer(this.Poll, this._pollPeriod);
                }
            }
        }

        private void StopAutoPoll()
        {
            lock (this._syncRootTask)
            {
                if (this._pollTimer != null)
                {
                    this._pollTimer.Dispose();
                    this._pollTimer = null;
                }
            }
        }

        /// <summary>
        /// Stops the timer before it suspends players and stops the DeviceManager. Resume runs the
        /// same steps in reverse order.
        /// </summary>
        public void Suspend()
        {
            this.StopAutoPoll();
            foreach (PlayerInterface player in this.Players)
            {
                player.Suspend();
            }
            DeviceManager.GetInstance().Stop();
        }

        public void Resume()
        {
            DeviceManager.GetInstance().Startup();
            foreach (PlayerInterface player in this.Players)
            {
                player.Resume();
            }
            this.StartAutoPoll();
        }

        /// <summary>
        /// Every player queues its events first, and then all queued events are dispatched in one
        /// pass.
        /// </summary>
        public void Poll()
        {
            foreach (PlayerInterface player in this.Players)
            {
                player.Poll();
            }
            this._eventFlinger.DispatchEvents();
        }

        /// <summary>
        /// id is 1-based, so id 1 reads Players[0]. An id of 0, or one above the player count,
        /// indexes outside the array and throws.
        /// </summary>
        public int GetKeyState(int id, int keyCode)
        {
            return this.Players[id - 1].GetKeyState(keyCode);
        }

        public float GetAxis(int id, int axis)
        {
            return this.Players[id - 1].GetAxis(axis);
        }

        public class AppInfo
        {
            public string PackageName { get; set; }

            public string GameName { get; set; }

            public string Version { get; set; }
        }
    }
}
