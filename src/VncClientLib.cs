using Keyence.AR.VncClient.Protocol;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Keyence.AR.VncClient.Common
{
    /// <summary>
    /// Provides a protocol to control the image acquisition from SR600 series.
    /// </summary>
    public partial class VncClientLib : IDisposable
    {
        #region Constants

        /// <summary>IP address of default setting.</summary>
        protected static readonly IPAddress DEFAULT_IP_ADDRESS = IPAddress.Parse("192.168.0.1");

        /// <summary>Port number of default setting.</summary>
        protected const short DEFAULT_PORT_NUMBER = 5910;

        /// <summary>Value of the minimum connection timeout.[ms]</summary>
        protected const int MINIMUM_CONNECTION_TIMEOUT = 500;

        /// <summary>Value of the default connection timeout.[ms](2 seconds)</summary>
        protected const int DEFAULT_CONNECTION_TIMEOUT = 2000;

        /// <summary>Value of the default communication timeout.[ms](10 seconds)</summary>
        protected const int DEFAULT_COMMUNICATION_TIMEOUT = 10000;

        /// <summary>Value of the stream save timeout.[ms]</summary>
        protected const int DEFAULT_STREAMSAVE_TIMEOUT = 1000;

        /// <summary>Value of the time conversion factor.[Hz->ms]</summary>
        protected const double TIME_CONVERSION_FACTOR = 1000;

        #endregion

        #region Constants

        /// <summary>VNC client major version</summary>
        protected const ushort VNC_CLIENT_MAJOR_VERSION = 3;
        /// <summary>VNC client minor version</summary>
        protected const ushort VNC_CLIENT_MINOR_VERSION = 3;

        /// <summary>Count of FPS moving average</summary>
        protected const int FPS_MOVING_AVERAGE_COUNT = 10;
        /// <summary>Minimum image quality</summary>
        protected const int MIN_IMAGE_QUALITY = 1;
        /// <summary>Maxmum image quality</summary>
        protected const int MAX_IMAGE_QUALITY = 10;

        /// <summary>Default image quality</summary>
        protected const int DEFAULT_IMAGE_QUALITY = 5;

        /// <summary>Shift-JIS encoding type</summary>
        protected const int ENCODING_TYPE_SJIS = 932;
        /// <summary>Default binning type</summary>
        protected const int DEFAULT_BINNING_TYPE = 1;

        /// <summary>Default image area</summary>
        protected static readonly Rectangle DEFAULT_IMAGE_AREA_RECTANGLE = new Rectangle(240, 212, 800, 600);

        /// <summary>Lock object</summary>
        protected static readonly object _syncObject = new object();

        /// <summary>Number of server connections (access to _syncObject required)</summary>
        protected static int _srvConnections;

        #endregion

        #region Properties

        /// <summary>Minimum image quality</summary>
        protected int MinImageQuality => MIN_IMAGE_QUALITY;

        /// <summary>Maximum image quality</summary>
        protected int MaxImageQuality => MAX_IMAGE_QUALITY;

        /// <summary>Default image quality</summary>
        protected int DefaultImageQuality => DEFAULT_IMAGE_QUALITY;

        /// <summary>Default binning type</summary>
        protected int DefaultBunningType => DEFAULT_BINNING_TYPE;

        /// <summary>Default image area</summary>
        protected Rectangle DefaultImageAreaRectangle => DEFAULT_IMAGE_AREA_RECTANGLE;

        #endregion

        /// <summary>Lock object</summary>
        private readonly object _syncDataLock;

        /// <summary>Head registered flag</summary>
        private bool _headRegistered;

        /// <summary>IP address</summary>
        private IPAddress _ipAddress;

        /// <summary>Port number</summary>
        private short _portNumber;

        /// <summary>Image size</summary>
        private Rectangle _vncImageRect;

        /// <summary>Viewport area</summary>
        private Rectangle _vncViewportArea;

        /// <summary>TRIMING area</summary>
        private Rectangle _vncTrimingRect;

        /// <summary>Ratio to control size</summary>
        private float _vncRatioToControl;

        /// <summary>Maximum ratio flag</summary>
        private bool _isScaleFitOver;

        /// <summary>Maxminum image width</summary>
        private double _imageWidthMax;

        /// <summary>Maxminum image height</summary>
        private double _imageHeightMax;

        /// <summary>Client size</summary>
        private Rectangle _clientRectangle;

        /// <summary>Thread exit event</summary>
        private ManualResetEvent _eventThreadEnd;

        /// <summary>Pull request thread exit event</summary>
        private ManualResetEvent _eventPullRequestThreadEnd;

        /// <summary>Communication thread</summary>
        private Thread _vncThread;

        /// <summary>VNC connect flag</summary>
        private bool _isConnected;

        /// <summary>Connect time check timer</summary>
        private readonly Stopwatch _connectTime;

        /// <summary>List of drawing times</summary>
        private readonly List<long> _drawingTimeList;

        /// <summary>USB PID</summary>
        private int _srUsbPid;

        #region Field for API
        /// <summary>SR600 control structure (unmanaged)</summary>
        private unsafe SR600Protocol* m_liveCtrl;

        /// <summary>Image format</summary>
        private VncImageFormat _imageFormat;

        /// <summary>Image quality</summary>
        private int _imageQuality;

        /// <summary>Binning type</summary>
        private int _binningType;

        /// <summary>Pull mode enabled flag</summary>
        private bool _pullModeEnabled;

        /// <summary>Image request interval in pull mode</summary>
        private int _pullTimeSpan;

        /// <summary>Display Setting Update Flag</summary>
        private bool _displaySettingUpdated;

        /// <summary>Decode result display setting</summary>
        private VncDisplayDecodeResult _displayDecodeResult;

        /// <summary>Bank number display setting</summary>
        private VncDisplayBankNumber _displayBankNumber;

        /// <summary>Burst number display setting</summary>
        private VncDisplayBankNumber _displayBurstNumber;

        /// <summary>Pull request thread</summary>
        private Thread _pullRequestThread;

        /// <summary>Ping connection class</summary>
        private Ping _ping;

        /// <summary>Alternate image acquisition enabled flag</summary>
        private bool _alternateImageEnabled;

        /// <summary>IMAGE SIZE auto update flag</summary>
        private bool _isAutoUpdateImageArea;
        #endregion
        #region User Event

        /// <summary>
        /// The Disconnected.
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>Notification for connection lost</summary>
        public void raise_Disconnected(object @object, EventArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            var handler = Disconnected;
            if (handler != null)
            {
                handler(@object, e);
            }
        }

        /// <summary>
        /// The Connected.
        /// </summary>
        public event EventHandler Connected;

        /// <summary>Notification for connection creation</summary>
        public void raise_Connected(object @object, EventArgs e)
        {
            var handler = Connected;
            if (handler != null)
            {
                handler(@object, e);
            }
        }

        /// <summary>
        /// The Updated.
        /// </summary>
        public event EventHandler Updated;

        /// <summary>Notification for image receiving</summary>
        public void raise_Updated(object @object, EventArgs e)
        {
            var handler = Updated;
            if (handler != null)
            {
                handler(@object, e);
            }
        }

        /// <summary>
        /// The AlternateImageUpdated.
        /// </summary>
        public event EventHandler<VncAlternateImageEventArgs> AlternateImageUpdated;

        /// <summary>Notification for alternate image update</summary>
        public void raise_AlternateImageUpdated(object @object, VncAlternateImageEventArgs e)
        {
            var handler = AlternateImageUpdated;
            if (handler != null)
            {
                handler(@object, e);
            }
        }

        /// <summary>
        /// The ImageSizeChanged.
        /// </summary>
        public event EventHandler<VncImageAreaEventArgs> ImageSizeChanged;

        /// <summary>Notification of IMAGE SIZE change</summary>
        public void raise_ImageSizeChanged(object @object, VncImageAreaEventArgs e)
        {
            var handler = ImageSizeChanged;
            if (handler != null)
            {
                handler(@object, e);
            }
        }

        /// <summary>
        /// The DecodeSucceededImageReceived.
        /// </summary>
        public event EventHandler DecodeSucceededImageReceived;

        /// <summary>Notification of image received when DecodeSucceededOnly is set</summary>
        public void raise_DecodeSucceededImageReceived(object @object, EventArgs e)
        {
            var handler = DecodeSucceededImageReceived;
            if (handler != null)
            {
                handler(@object, e);
            }
        }

        #endregion
        #region User Event delegate

        /// <summary>Notify event handler</summary>
        /// <param name="handler">Event handler</param>
        protected delegate void NotifyEventHandler(EventHandler handler);

        #endregion

        #region Constructor

        /// <summary>Constructor</summary>
        public VncClientLib()
        {
            _ipAddress = DEFAULT_IP_ADDRESS;
            _portNumber = DEFAULT_PORT_NUMBER;
            _vncImageRect = DEFAULT_IMAGE_AREA_RECTANGLE;
            _drawingTimeList = new List<long>();
            // -1 marks that no USB PID has been set.
            _srUsbPid = -1;
            _imageFormat = VncImageFormat.Jpeg;
            _imageQuality = DEFAULT_IMAGE_QUALITY;
            _binningType = DEFAULT_BINNING_TYPE;
            _pullModeEnabled = false;
            _displayDecodeResult = VncDisplayDecodeResult.AllResult;
            _displayBankNumber = VncDisplayBankNumber.AllBank;
            _displayBurstNumber = VncDisplayBankNumber.AllBank;
            _syncDataLock = new object();
            _connectTime = new Stopwatch();
            // Both end events start unsignaled. They are manual-reset, so once set they stay set
            // until reset.
            _eventThreadEnd = new ManualResetEvent(false);
            _eventPullRequestThreadEnd = new ManualResetEvent(false);
            _alternateImageEnabled = false;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Image Size Area
        /// </summary>
        public Rectangle ImageRectangle
        {
            get => _vncImageRect;
            set
            {
                // The lock is held while the setting is sent, so the rectangle and the native
                // settings are updated together.
                Monitor.Enter(_syncDataLock);
                _vncImageRect = value;
                CommunicationSettingUpdate();
                Monitor.Exit(_syncDataLock);
            }
        }

        /// <summary>
        /// Size of the set area image
        /// </summary>
        public Size ImageSize
        {
            get => new Size(_vncImageRect.Width, _vncImageRect.Height);
            set
            {
                Monitor.Enter(_syncDataLock);
                // Only the size changes here. The X and Y of the area are kept.
                _vncImageRect = new Rectangle(_vncImageRect.X, _vncImageRect.Y, value.Width, value.Height);
                CommunicationSettingUpdate();
                Monitor.Exit(_syncDataLock);
            }
        }

        /// <summary>
        /// "Viewport area" actually being displayed in the panel control
        /// </summary>
        public Rectangle ViewportArea => _vncViewportArea;

        /// <summary>
        /// Area actually displayed in the panel control within "TRIMING area"
        /// </summary>
        public Rectangle TrimingRectangle => _vncTrimingRect;

        /// <summary>
        /// Client area
        /// </summary>
        public Rectangle ClientRectangle
        {
            set => _clientRectangle = value;
        }

        /// <summary>
        /// Binning Type
        /// </summary>
        public VncImageBinningType BinningType
        {
            get => (VncImageBinningType)_binningType;
            set
            {
                // The setting is sent only when the binning actually changes.
                if (_binningType != (int)value)
                {
                    Monitor.Enter(_syncDataLock);
                    _binningType = (int)value;
                    CommunicationSettingUpdate();
                    Monitor.Exit(_syncDataLock);
                }
            }
        }

        /// <summary>
        /// IP address
        /// </summary>
        public IPAddress IPAddress
        {
            get => _ipAddress;
            set
            {
                Monitor.Enter(_syncDataLock);
                // The address is fixed once the head is registered. Later sets are ignored without
                // an error.
                if (!_headRegistered)
                {
                    _ipAddress = value;
                }
                Monitor.Exit(_syncDataLock);
            }
        }

        /// <summary>
        /// Port number
        /// </summary>
        public short PortNumber
        {
            get => _portNumber;
            set
            {
                Monitor.Enter(_syncDataLock);
                // The port follows the same rule as the address: it is ignored while the head is
                // registered.
                if (!_headRegistered)
                {
                    _portNumber = value;
                }
                Monitor.Exit(_syncDataLock);
            }
        }

        /// <summary>
        /// SR connect flag
        /// </summary>
        public bool IsConnected => _isConnected;

        /// <summary>
        /// Drawing image
        /// </summary>
        public unsafe IntPtr Image => (IntPtr)NativeMethods.sr600_getColorImage(m_liveCtrl);

        /// <summary>
        /// Image size
        /// </summary>
        public Rectangle ImageArea => new Rectangle(0, 0, _vncImageRect.Width, _vncImageRect.Height);

        /// <summary>
        /// Acquired image rate[frame/second]
        /// </summary>
        public double Fps
        {
            get
            {
                double fps = 0;

                Monitor.Enter(_syncDataLock);
                if (_drawingTimeList.Count != 0)
                {
                    // The span runs from the oldest to the newest stored timestamp, in
                    // milliseconds from the connect stopwatch.
                    long drawingTime = _drawingTimeList[_drawingTimeList.Count - 1] - _drawingTimeList[0];

                    if (drawingTime != 0)
                    {
                        // The rate counts the intervals between the timestamps: for example, 11
                        // stored timestamps spanning 1000 ms are 10 intervals and give
                        // 10 * 1000 / 1000 = 10. A single timestamp gives a span of 0, so the
                        // result stays 0.
                        fps = (_drawingTimeList.Count - 1) * TIME_CONVERSION_FACTOR / drawingTime;
                    }
                }
                Monitor.Exit(_syncDataLock);

                return fps;
            }
        }

        /// <summary>
        /// pid of connected SR via USB
        /// </summary>
        public int UsbPid
        {
            get => _srUsbPid;
            set => _srUsbPid = value;
        }

        #endregion

        #region Public Method For API

        /// <summary>
        /// Image format setting
        /// </summary>
        public VncImageFormat ImageFormat
        {
            get => _imageFormat;
            set
            {
                // Every assignment sends the settings, even when the value is unchanged.
                _imageFormat = value;
                CommunicationSettingUpdate();
            }
        }

        /// <summary>
        /// Image quality
        /// </summary>
        public int ImageQuality
        {
            get => _imageQuality;
            set
            {
                // A value outside 1 to 10 is ignored without an error, and the previous quality is
                // kept.
                if (value >= MIN_IMAGE_QUALITY && value <= MAX_IMAGE_QUALITY)
                {
                    _imageQuality = value;
                    CommunicationSettingUpdate();
                }
            }
        }

        /// <summary>
        /// Pull mode on/off
        /// </summary>
        public bool IsEnablePullMode
        {
            get => _pullModeEnabled;
            set
            {
                _pullModeEnabled = value;
                CommunicationSettingUpdate();
            }
        }

        /// <summary>
        /// Request interval for each image in pull mode
        /// </summary>
        public int PullTimeSpan
        {
            get => _pullTimeSpan;
            set => _pullTimeSpan = value;
        }

        /// <summary>
        /// Decode result display setting
        /// </summary>
        public VncDisplayDecodeResult DisplayDecodeResult
        {
            get => _displayDecodeResult;
            set
            {
                _displayDecodeResult = value;
                // This only marks the setting as changed. It is applied when UpdateDisplaySettings
                // next runs.
                _displaySettingUpdated = true;
            }
        }

        /// <summary>
        /// Bank number display setting
        /// </summary>
        public VncDisplayBankNumber DisplayBankNumber
        {
            get => _displayBankNumber;
            set
            {
                _displayBankNumber = value;
                _displaySettingUpdated = true;
            }
        }

        /// <summary>
        /// Burst number display setting
        /// </summary>
        public VncDisplayBankNumber DisplayBurstNumber
        {
            get => _displayBurstNumber;
            set
            {
                _displayBurstNumber = value;
                _displaySettingUpdated = true;
            }
        }

        /// <summary>
        /// Get alternate image enabled flag
        /// </summary>
        public bool IsEnabledGetAlternateImage
        {
            get => _alternateImageEnabled;
            set => _alternateImageEnabled = value;
        }

        /// <summary>
        /// IMAGE SIZE auto update flag
        /// </summary>
        public bool IsAutoUpdateImageArea
        {
            get => _isAutoUpdateImageArea;
            set => _isAutoUpdateImageArea = value;
        }

        #endregion

        #region NotifyEvent

        /// <summary>Finalize process</summary>
        private void NotifyFinalize()
        {
            CleanUp();
        }

        #endregion
        #region Public Function

        /// <summary>
        /// Convert Binning Type to reduction ratio
        /// </summary>
        /// <param name="binningType">[in] Binning Type</param>
        /// <returns>Reduction ratio</returns>
        public static int GetReductionRatio(int binningType)
        {
            // For example, OneQuarter gives 2. A value outside the four listed types throws
            // ArgumentOutOfRangeException.
            switch (binningType)
            {
                case (int)VncImageBinningType.None:
                    return 1;

                case (int)VncImageBinningType.OneQuarter:
                    return 2;

                case (int)VncImageBinningType.OneNinth:
                    return 3;

                case (int)VncImageBinningType.OneSixteenth:
                    return 4;

                default:
                    throw new ArgumentOutOfRangeException(string.Empty);
            }
        }

        /// <summary>
        /// Deistructor of SR control library.
        /// </summary>
        /// <returns>True if WSACleanup is successful or false.</returns>
        public static bool FinishWinSock()
        {
            // WSACleanup returns 0 on success.
            return NativeMethods.WSACleanup() == 0;
        }

        /// <summary>Get image data lock</summary>
        /// <returns>True if succeeded or false</returns>
        public unsafe bool Lock()
        {
            var pObject = m_liveCtrl;
            // When there is no native control, nothing is locked and false is returned. Unlock is
            // likewise a no-op in that case.
            if (pObject == null)
            {
                return false;
            }
            NativeMethods.sr600_lock(pObject);
            return true;
        }

        /// <summary>Get image data unlock</summary>
        public unsafe void Unlock()
        {
            var pObject = m_liveCtrl;
            if (pObject != null)
            {
                NativeMethods.sr600_unlock(pObject);
            }
        }

        /// <summary>Register head.</summary>
        /// <returns>True when success, false when not success.</returns>
        public unsafe bool RegisterHead()
        {
            // An already registered head returns at once without taking either lock.
            if (_headRegistered)
            {
                return true;
            }

            try
            {
                Monitor.Enter(_syncDataLock);
                // Locks are always taken in this order, _syncDataLock first and then the static
                // _syncObject. Taking them in the other order anywhere could deadlock against
                // another instance.
                Monitor.Enter(_syncObject);

                // The control structure is kept from an earlier registration until CleanUp.
                if (m_liveCtrl == null)
                {
                    m_liveCtrl = NativeMethods.sr600_create();
                }
                ++_srvConnections;

                _headRegistered = true;
            }
            finally
            {
                Monitor.Exit(_syncObject);
                Monitor.Exit(_syncDataLock);
            }

            return _headRegistered;
        }

        /// <summary>Unregister head.</summary>
        public void UnregisterHead()
        {
            if (_headRegistered)
            {
                // Both threads are stopped before the disconnect, so no thread is still using the
                // native control when it disconnects.
                Stop();
                try
                {
                    Monitor.Enter(_syncDataLock);
                    // Same lock order as in RegisterHead: instance lock first, then the static
                    // lock.
                    Monitor.Enter(_syncObject);

                    DisconnectServer();
                    // _srvConnections is shared by every instance and is only changed while
                    // _syncObject is held.
                    --_srvConnections;

                    _headRegistered = false;
                }
                finally
                {
                    Monitor.Exit(_syncObject);
                    Monitor.Exit(_syncDataLock);
                }
            }
        }

        /// <summary>Start to VNC server.</summary>
        /// <returns>True when creating communication thread succeeded,
        /// false when creation failed.</returns>
        public bool Start()
        {
            if (!_headRegistered)
            {
                return false;
            }

            // An existing thread counts as started, so calling Start twice creates only one
            // communication thread.
            return _vncThread != null || CreateThread();
        }

        /// <summary>Stop VNC communication.</summary>
        public unsafe void Stop()
        {
            if (_vncThread != null)
            {
                try
                {
                    // The pull thread is ended first so it cannot send requests while the native
                    // receive is being stopped.
                    if (_pullRequestThread != null)
                    {
                        _eventPullRequestThreadEnd.Set();
                        _pullRequestThread.Join();
                    }

                    var pObject = m_liveCtrl;
                    if (pObject != null)
                    {
                        // Breaking the pending native command and stopping the receive lets a
                        // blocked call return, so the Join below can finish.
                        NativeMethods.sr600_command_break(pObject);
                        NativeMethods.sr600_StopRecv(m_liveCtrl);
                    }

                    // The end event is set only after the native receive is stopped, and the join
                    // then waits for the thread to exit.
                    _eventThreadEnd.Set();
                    _vncThread.Join();

                    // Clearing the thread references allows a later Start to create a new thread.
                    DestroyThread();
                }
                catch (ArgumentOutOfRangeException)
                {
                }
                catch (ThreadStateException)
                {
                }
            }
        }

        /// <summary>Stop VNC communication.</summary>
        public unsafe void StopAsync()
        {
            // This does not join the thread or clear _vncThread. Start keeps returning true
            // without a new thread until Stop has run.
            var pObject = m_liveCtrl;
            if (pObject != null)
            {
                NativeMethods.sr600_StopRecv(pObject);
            }
            _eventThreadEnd.Set();
        }

        /// <summary>Get code position list.</summary>
        /// <returns>Code position list.</returns>
        public unsafe List<VncCodePosition> GetCodeList()
        {
            List<VncCodePosition> codePositions = new List<VncCodePosition>();

            SR600Protocol* lptr = m_liveCtrl;
            if (lptr != null)
            {
                // A count of zero or less leaves the list empty.
                int iCodeCount = NativeMethods.sr600_getCodeInfo(lptr);
                _CODE_INFO* pRaw = NativeMethods.sr600_getCodeInfoRaw(m_liveCtrl);

                // The do-while runs its body at least once, so this check is what keeps a zero
                // count from reading an entry.
                if (0 < iCodeCount)
                {
                    _CODE_INFO* pValue = pRaw;
                    int index = iCodeCount;
                    do
                    {
                        // Each position is shifted by the top and left of the image area, which
                        // places it in full-sensor coordinates.
                        codePositions.Add(ConvertToVncCodePosition(*pValue,
                            _vncImageRect.Top, _vncImageRect.Left));
                        ++pValue;
                        --index;
                    } while (index != 0);
                }
            }

            return codePositions;
        }

        /// <summary>
        /// Alternate Image Get
        /// </summary>
        /// <returns>Alternate image</returns>
        public AlternateImage SaveStream()
        {
            // Alternate images must be enabled through IsEnabledGetAlternateImage first. Otherwise
            // this throws InvalidOperationException.
            if (!_alternateImageEnabled)
            {
                throw new InvalidOperationException(string.Empty);
            }

            return CreateAlternateImage(true);
        }

        /// <summary>Make blank image</summary>
        /// <param name="rect">Rectangle to draw INVALID</param>
        /// <param name="binningType">Binning type</param>
        public unsafe void MakeBlankImage(Rectangle rect, VncImageBinningType binningType)
        {
            // The insert is wrapped in the native lock so it cannot interleave with a frame update
            // on the same buffer.
            NativeMethods.sr600_lock(m_liveCtrl);
            NativeMethods.sr600_insertInvalidateImage(
                m_liveCtrl, rect.Top, rect.Left, rect.Width, rect.Height, (int)binningType);
            NativeMethods.sr600_unlock(m_liveCtrl);
        }

        /// <summary>Update ViewParam</summary>
        /// <param name="viewportArea">Viewport area</param>
        /// <param name="trimingArea">TRIMING area</param>
        /// <param name="nowRatio">Ratio to control size</param>
        /// <param name="fitRatio">Maxminum ratio</param>
        public void UpdateViewParam(Rectangle viewportArea, Rectangle trimingArea, float nowRatio, float fitRatio)
        {
            var updateSetting = false;
            Monitor.Enter(_syncDataLock);
            _vncViewportArea = viewportArea;
            // A change in the viewport alone does not trigger a settings update. Only a trimming
            // or ratio change does.
            if (_vncTrimingRect != trimingArea)
            {
                _vncTrimingRect = trimingArea;
                updateSetting = true;
            }

            if (_vncRatioToControl != nowRatio)
            {
                _vncRatioToControl = nowRatio;
                updateSetting = true;
            }

            // This is true when the current ratio is larger than the fit ratio.
            _isScaleFitOver = fitRatio < nowRatio;
            Monitor.Exit(_syncDataLock);

            // Only Auto format depends on the trimming area and the ratio. Other formats are not
            // sent again when the view changes.
            if (_imageFormat == VncImageFormat.Auto && updateSetting)
            {
                CommunicationSettingUpdate();
            }
        }
        #endregion

        #region Private Function

        /// <summary>Destroy thread</summary>
        private void DestroyThread()
        {
            // The references are cleared under the lock so other code reading them under the same
            // lock sees a consistent pair.
            Monitor.Enter(_syncDataLock);
            if (_vncThread != null)
            {
                _vncThread = null;
            }
            if (_pullRequestThread != null)
            {
                _pullRequestThread = null;
            }
            Monitor.Exit(_syncDataLock);
        }

        /// <summary>Create thread</summary>
        /// <returns>True when the threads are started.</returns>
        private bool CreateThread()
        {
            // Both end events stay set after Stop, so they are reset before the threads run.
            _eventThreadEnd.Reset();
            _eventPullRequestThreadEnd.Reset();

            Monitor.Enter(_syncDataLock);
            _vncThread = new Thread(Communicate) { IsBackground = true };
            _pullRequestThread = new Thread(PullRequest) { IsBackground = true };
            _vncThread.Start();
            _pullRequestThread.Start();
            Monitor.Exit(_syncDataLock);

            return true;
        }

        /// <summary>Stop VNC communication.</summary>
        private unsafe void DisconnectServer()
        {
            if (_isConnected)
            {
                // The native disconnect runs before the lock is taken. Only the managed state
                // changes are made under the lock.
                NativeMethods.sr600_disconnect(m_liveCtrl);

                Monitor.Enter(_syncDataLock);
                _isConnected = false;
                _connectTime.Stop();

                // This call takes _syncDataLock again while it is already held. That is allowed
                // because Monitor is reentrant for the same thread.
                ClearDrawingTimeList();
                Monitor.Exit(_syncDataLock);
            }
        }

        /// <summary>Clear drawing time list.</summary>
        private void ClearDrawingTimeList()
        {
            Monitor.Enter(_syncDataLock);
            _drawingTimeList.Clear();
            Monitor.Exit(_syncDataLock);
        }

        /// <summary>Update drawing time.</summary>
        private void UpdateDrawingTime()
        {
            try
            {
                Monitor.Enter(_syncDataLock);
                // The timestamps come from _connectTime, which stops on disconnect, so they only
                // grow while a connection lasts.
                _drawingTimeList.Add(_connectTime.ElapsedMilliseconds);

                // At most FPS_MOVING_AVERAGE_COUNT + 1 = 11 timestamps are kept, which means 10
                // intervals. The oldest ones are dropped first.
                while (_drawingTimeList.Count > FPS_MOVING_AVERAGE_COUNT + 1)
                {
                    _drawingTimeList.RemoveAt(0);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            finally
            {
                Monitor.Exit(_syncDataLock);
            }
        }

        /// <summary>Update display settings</summary>
        /// <returns>True when success, false when not success.</returns>
        private unsafe bool UpdateDisplaySettings()
        {
            if (!_displaySettingUpdated)
            {
                return true;
            }
            // The flag is cleared before the native calls. A failed apply is not retried until a
            // display setter sets the flag again.
            _displaySettingUpdated = false;
            bool result;

            // Only this call's return value goes into the result. An unknown enum value in any of
            // the three switches also makes the result false.
            switch (_displayDecodeResult)
            {
                case VncDisplayDecodeResult.AllResult:
                    result = NativeMethods.sr600_setPositionDisplayCondition(m_liveCtrl, DecodeType.kAll);
                    break;

                case VncDisplayDecodeResult.SucceededOnly:
                    result = NativeMethods.sr600_setPositionDisplayCondition(m_liveCtrl, DecodeType.kDecodeSucceededOnly);
                    break;

                case VncDisplayDecodeResult.FailedOnly:
                    result = NativeMethods.sr600_setPositionDisplayCondition(m_liveCtrl, DecodeType.kDecodeFailedOnly);
                    break;

                default:
                    result = false;
                    break;
            }

            // Passing false as the last argument applies the bank number display.
            switch (_displayBankNumber)
            {
                case VncDisplayBankNumber.AllBank:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kNotDraw, false);
                    break;
                case VncDisplayBankNumber.Bank0:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank0, false);
                    break;
                case VncDisplayBankNumber.Bank1:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank1, false);
                    break;
                case VncDisplayBankNumber.Bank2:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank2, false);
                    break;
                case VncDisplayBankNumber.Bank3:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank3, false);
                    break;
                case VncDisplayBankNumber.Bank4:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank4, false);
                    break;
                case VncDisplayBankNumber.Bank5:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank5, false);
                    break;
                case VncDisplayBankNumber.Bank6:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank6, false);
                    break;
                case VncDisplayBankNumber.Bank7:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank7, false);
                    break;
                case VncDisplayBankNumber.Bank8:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank8, false);
                    break;
                case VncDisplayBankNumber.Bank9:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank9, false);
                    break;
                case VncDisplayBankNumber.Bank10:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank10, false);
                    break;
                case VncDisplayBankNumber.Bank11:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank11, false);
                    break;
                case VncDisplayBankNumber.Bank12:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank12, false);
                    break;
                case VncDisplayBankNumber.Bank13:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank13, false);
                    break;
                case VncDisplayBankNumber.Bank14:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank14, false);
                    break;
                case VncDisplayBankNumber.Bank15:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank15, false);
                    break;
                default:
                    result = false;
                    break;
            }

            // Passing true as the last argument applies the burst number display, using the same
            // bank values.
            switch (_displayBurstNumber)
            {
                case VncDisplayBankNumber.AllBank:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kNotDraw, true);
                    break;
                case VncDisplayBankNumber.Bank0:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank0, true);
                    break;
                case VncDisplayBankNumber.Bank1:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank1, true);
                    break;
                case VncDisplayBankNumber.Bank2:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank2, true);
                    break;
                case VncDisplayBankNumber.Bank3:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank3, true);
                    break;
                case VncDisplayBankNumber.Bank4:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank4, true);
                    break;
                case VncDisplayBankNumber.Bank5:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank5, true);
                    break;
                case VncDisplayBankNumber.Bank6:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank6, true);
                    break;
                case VncDisplayBankNumber.Bank7:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank7, true);
                    break;
                case VncDisplayBankNumber.Bank8:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank8, true);
                    break;
                case VncDisplayBankNumber.Bank9:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank9, true);
                    break;
                case VncDisplayBankNumber.Bank10:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank10, true);
                    break;
                case VncDisplayBankNumber.Bank11:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank11, true);
                    break;
                case VncDisplayBankNumber.Bank12:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank12, true);
                    break;
                case VncDisplayBankNumber.Bank13:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank13, true);
                    break;
                case VncDisplayBankNumber.Bank14:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank14, true);
                    break;
                case VncDisplayBankNumber.Bank15:
                    NativeMethods.sr600_setCodePositionDisplayFlag(m_liveCtrl, BankNumber.kBank15, true);
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }

        /// <summary>Pull request thread function.</summary>
        private unsafe void PullRequest()
        {
            // The end event is checked before the first request too, so if it was set before this
            // thread ran, no pull request is ever sent.
            if (!_eventPullRequestThreadEnd.WaitOne(0))
            {
                do
                {
                    // This unlocked check skips taking the lock while disconnected. The value is
                    // checked again under the lock because it can change between this check and
                    // Monitor.Enter.
                    if (_isConnected)
                    {
                        Monitor.Enter(_syncDataLock);
                        // The request is sent only while connected and in pull mode. A false
                        // return from the native call is treated as a lost connection.
                        if (_isConnected && _pullModeEnabled && !NativeMethods.sr600_requestPullImage(m_liveCtrl))
                        {
                            // Disconnecting before raising the event means handlers already see
                            // IsConnected as false. The handler runs on the pull thread while
                            // _syncDataLock is held, so a handler that waits on another thread
                            // needing this lock will block.
                            DisconnectServer();
                            EventHandler handler = Disconnected;
                            if (handler != null)
                            {
                                handler(this, EventArgs.Empty);
                            }
                        }
                        Monitor.Exit(_syncDataLock);
                    }

                    // The interval is read again on every pass, so a PullTimeSpan change applies
                    // to the next wait. A value of 0 only yields the time slice.
                    Thread.Sleep(_pullTimeSpan);
                }
                while (!_eventPullRequestThreadEnd.WaitOne(0));
            }
        }

        /// <summary>Communication thread function.</summary>
        private unsafe void Communicate()
        {
            while (!_eventThreadEnd.WaitOne(0))
            {
                if (!_isConnected)
                {
                    if (NativeMethods.sr600_connect(m_liveCtrl, _ipAddress, _portNumber,
                        VNC_CLIENT_MAJOR_VERSION, VNC_CLIENT_MINOR_VERSION, DEFAULT_CONNECTION_TIMEOUT))
                    {
                        Monitor.Enter(_syncDataLock);
                        _isConnected = true;
                        _connectTime.Restart();
                        // The settings made while disconnected reach the reader now.
                        CommunicationSettingUpdateImpl();
                        Monitor.Exit(_syncDataLock);
                        raise_Connected(this, EventArgs.Empty);
                    }
                    else
                    {
                        // The retry waits on the end event, so Stop does not wait for it.
                        _eventThreadEnd.WaitOne(DEFAULT_CONNECTION_TIMEOUT);
                    }
                    continue;
                }

                UpdateDisplaySettings();
                if (!NativeMethods.sr600_recvImage(m_liveCtrl, DEFAULT_COMMUNICATION_TIMEOUT))
                {
                    // A receive ended by Stop is not a lost connection.
                    if (!_eventThreadEnd.WaitOne(0))
                    {
                        DisconnectServer();
                        raise_Disconnected(this, EventArgs.Empty);
                    }
                    continue;
                }

                UpdateDrawingTime();
                if (_isAutoUpdateImageArea)
                {
                    int top, left, width, height;
                    NativeMethods.sr600_getImageArea(m_liveCtrl, &top, &left, &width, &height);
                    var area = new Rectangle(left, top, width, height);
                    if (area != _vncImageRect)
                    {
                        Monitor.Enter(_syncDataLock);
                        _vncImageRect = area;
                        Monitor.Exit(_syncDataLock);
                        raise_ImageSizeChanged(this, new VncImageAreaEventArgs(area));
                    }
                }

                if (_alternateImageEnabled)
                {
                    raise_AlternateImageUpdated(this, new VncAlternateImageEventArgs(CreateAlternateImage(false)));
                }

                if (_displayDecodeResult == VncDisplayDecodeResult.SucceededOnly && NativeMethods.sr600_getCodeInfo(m_liveCtrl) > 0)
                {
                    raise_DecodeSucceededImageReceived(this, EventArgs.Empty);
                }

                raise_Updated(this, EventArgs.Empty);
            }

            // Stop ends the connection, so that a later Start connects again.
            DisconnectServer();
        }

        /// <summary>Convert a code position in the image area to the sensor's coordinates</summary>
        /// <param name="info">[in] Code position in the image area</param>
        /// <param name="top">[in] Top of the image area</param>
        /// <param name="left">[in] Left of the image area</param>
        /// <returns>Code position</returns>
        private static VncCodePosition ConvertToVncCodePosition(_CODE_INFO info, int top, int left)
        {
            return new VncCodePosition
            {
                Point1 = new PointF(info.x1 + left, info.y1 + top),
                Point2 = new PointF(info.x2 + left, info.y2 + top),
                Point3 = new PointF(info.x3 + left, info.y3 + top),
                Point4 = new PointF(info.x4 + left, info.y4 + top),
                PointCenter = new PointF(info.cx + left, info.cy + top),
            };
        }

        /// <summary>Create alternate image</summary>
        /// <param name="lockImage">[in] True to copy the image under the image lock</param>
        /// <returns>Copy of the current image, null when there is none</returns>
        private unsafe AlternateImage CreateAlternateImage(bool lockImage)
        {
            AlternateImage alternateImage = null;
            if (lockImage)
            {
                NativeMethods.sr600_lock(m_liveCtrl);
            }
            try
            {
                var image = NativeMethods.sr600_getColorImage(m_liveCtrl);
                if (image != null)
                {
                    int width, height;
                    NativeMethods.sr600_getColorImageSize(m_liveCtrl, &width, &height);
                    // The bitmap over the image buffer is copied, so the copy outlives the buffer.
                    using (var view = new Bitmap(width, height, width * 4, PixelFormat.Format32bppArgb, (IntPtr)image))
                    {
                        alternateImage = new AlternateImage(new Bitmap(view));
                    }
                }
            }
            finally
            {
                if (lockImage)
                {
                    NativeMethods.sr600_unlock(m_liveCtrl);
                }
            }

            return alternateImage;
        }

        /// <summary>Update communication settings</summary>
        private void CommunicationSettingUpdate()
        {
            // Settings are sent only while connected. A failed update sets the thread end event,
            // which ends the communication thread rather than reporting an error.
            if (_isConnected && !CommunicationSettingUpdateImpl())
            {
                _eventThreadEnd.Set();
            }
        }

        /// <summary>Communication update settings</summary>
        /// <returns>True when success, false when not success.</returns>
        private unsafe bool CommunicationSettingUpdateImpl()
        {
            switch (_imageFormat)
            {
                case VncImageFormat.Auto:
                    // Auto format takes its parameters from the current view state, so it goes
                    // through its own update path.
                    return CommunicationSettingUpdateAuto(true);
                case VncImageFormat.Bitmap:
                case VncImageFormat.Jpeg:
                default:
                    // Bitmap and any value not listed are both sent as non-JPEG. Only Jpeg sets the
                    // JPEG flag.
                    var isJpeg = _imageFormat == VncImageFormat.Jpeg;
                    return NativeMethods.sr600_updateSetting(m_liveCtrl, _pullModeEnabled, isJpeg,
                        _imageQuality, _binningType, false);
            }
        }

        /// <summary>Communication update settings of Auto format</summary>
        /// <param name="autoFormat">[in] True to let the reader send the smaller of raw and JPEG</param>
        /// <returns>True when success, false when not success.</returns>
        private unsafe bool CommunicationSettingUpdateAuto(bool autoFormat)
        {
            Monitor.Enter(_syncDataLock);
            // No binning when zoomed past fit, else the largest reduction ratio r of 1 to 4 with
            // r times the ratio to the control at most 1, so that the view loses no detail.
            var ratio = 1;
            while (!_isScaleFitOver && ratio < GetReductionRatio((int)VncImageBinningType.OneSixteenth)
                && (ratio + 1) * _vncRatioToControl <= 1)
            {
                ++ratio;
            }
            // The binning types follow their ratios: None is 1, OneSixteenth is 4.
            _binningType = ratio - 1;
            var result = NativeMethods.sr600_updateSetting(m_liveCtrl, _pullModeEnabled, true,
                _imageQuality, _binningType, autoFormat);
            Monitor.Exit(_syncDataLock);

            return result;
        }

        /// <summary>Is valid USB Id</summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        private static bool isValidUsbId(int pid)
        {
            // Valid ids are 0 to 5 inclusive, so the initial -1 counts as no USB device.
            return 0 <= pid && pid <= 5;
        }
        #endregion

        #region Dispose

        /// <summary>Finalizer</summary>
        ~VncClientLib()
        {
            Dispose(false);
        }

        /// <summary>Unregister the head and free the SR control structure.</summary>
        private unsafe void CleanUp()
        {
            UnregisterHead();
            if (m_liveCtrl != null)
            {
                NativeMethods.sr600_destroy(m_liveCtrl);
                m_liveCtrl = null;
            }
        }

        /// <summary>Destructor</summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both the Dispose path and the finalizer path end in CleanUp.
            if (disposing)
            {
                // Called from Dispose() method
                NotifyFinalize();
                return;
            }

            CleanUp();
        }

        /// <summary>Release resources.</summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed and is suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
