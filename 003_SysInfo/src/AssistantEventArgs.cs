/*
 * Gathers hardware and operating-system details of a Windows machine and folds them into one text
 * record, rating the local board, memory, graphics level and OS against reference entries.
 * LoadPath(int) drives the work: it gets board names from WMI dictionaries or from a text stream,
 * probes Direct3D through D3D11CreateDevice, reads installed memory, loads reference entries and
 * two lists decoded from compressed embedded text, then matches local names against those lists.
 * The matching methods try an exact name first and then looser partial matches. Nothing is cached
 * in static state, so every call repeats all queries. LoadPath() and PublishVector() are separate
 * entry points that return registry-derived board strings and an MD5-based digest.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Win32;


namespace SysInfo
{
    /// <summary>
    /// All members apart from the empty constructor are static and the class has no fields, so
    /// callers never need an instance and no call depends on an earlier one.
    /// </summary>
    public class AssistantEventArgs
    {
        #region gpu
        /// <summary>
        /// Native helper from gdx.dll, called once per adapter in GetGPUInfo with that adapter's
        /// product id; its long result is stored as text in the adapter's dictionary.
        /// </summary>
        [DllImport("gdx.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern long GetVGADedicatedMemory(string memSize);

        /// <summary>
        /// Windows API that writes the installed RAM, in kilobytes, into memSize and returns false
        /// on failure.
        /// </summary>
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out long memSize);
        #endregion
        
        public AssistantEventArgs()
        {

        }

        /// <summary>
        /// newProcess steers the whole run: it is compared for equality to choose the WMI branch,
        /// compared with a threshold to decide whether reference entries are loaded, and passed to
        /// Connection to pick the reference entry. Exceptions from the stream branch, the Direct3D
        /// probe, list decoding and the dxLevel conversion are not caught here and reach the
        /// caller.
        /// </summary>
        public static string LoadPath(int newProcess)
        {
            string itemInfo;
            string systemInfo;

            string mauinfo;
            string USBinfo;
            string dxInfo;

            long cpuClock;

            List<EditorTree> GPUList;

            List<StreamDesigner> AudioList, DriveList;

            string AudioCard, DiskInfo;
            StreamDesigner eSound, eDrive;
            StreamDesigner SoundCard1, DriveCard;
            int MUMainType, DriveMainType, nHardDisk;

            Dictionary<string, string> mUencapsulation;
            StreamReader sr;

            string brandman;
            int offindex, offindex1;

            // The WMI branch runs when the OptionsEventArgs check on string 1 fails or newProcess
            // equals the DeploymentInvoker value; otherwise both lines come from the reader opened
            // on that same string 1. Each WMI lookup sits in its own try, so a failure there swaps
            // in fixed strings instead of ending the call.
            if (!OptionsEventArgs.LoadPath(MethodOptions.LoadPath(1)) || newProcess == DeploymentInvoker.LoadPath(0))
            {
                try
                {
                    // itemInfo is the key-18 entry of the dictionary GetMB fills; if the query or
                    // the lookup throws, string 27 stands in.
                    itemInfo = DeploymentToken.LoadPath(GetMB(), MethodOptions.LoadPath(18));
                }
                catch
                {
                    itemInfo = MethodOptions.LoadPath(27);
                }
                try
                {
                    // mUencapsulation comes from ControlQueue; its key-18 entry becomes mauinfo
                    // and one of two other keys feeds USBinfo.
                    mUencapsulation = ControlQueue.InvokeStub(ConnectionConverter.InvokeStub());
                    mauinfo = DeploymentToken.LoadPath(mUencapsulation, MethodOptions.LoadPath(18));
                    // StubContext decides whether key 50 or key 81 is read. ImageStack yields a
                    // number here, so the call resolves to the long overload of PublishVector,
                    // which picks the display form by how many characters the number has.
                    if (StubContext.LoadPath())
                    {
                        USBinfo = PublishVector(ImageStack.LoadPath(DeploymentToken.LoadPath(mUencapsulation, MethodOptions.LoadPath(50))));
                    }
                    else
                    {
                        USBinfo = PublishVector(ImageStack.LoadPath(DeploymentToken.LoadPath(mUencapsulation, MethodOptions.LoadPath(81))));
                    }
                }
                catch
                {
                    // Both values fall back together, so a throw while reading USBinfo also
                    // discards a mauinfo that was already read.
                    mauinfo = MethodOptions.LoadPath(102);
                    USBinfo = MethodOptions.LoadPath(125);
                }
            }
            else
            {
                // The finally below disposes the reader even when a read throws; with no catch
                // here, that exception leaves this method.
                sr = DeploymentEventArgs.LoadPath(MethodOptions.LoadPath(1));
                try
                {
                    // Two lines are read in order: the first is itemInfo as it stands, the second
                    // is split into mauinfo and USBinfo around two separator characters.
                    itemInfo = DirectoryStack.LoadPath(sr);
                    systemInfo = DirectoryStack.LoadPath(sr);
                    offindex = PageSet.LoadPath(systemInfo, (char)DeploymentInvoker.LoadPath(4));
                    // When PageSet reports the first separator absent, the whole second line
                    // becomes mauinfo and USBinfo gets string 125, the same fixed text the WMI
                    // fallback uses.
                    if (offindex == DeploymentInvoker.LoadPath(8))
                    {
                        mauinfo = systemInfo;
                        USBinfo = MethodOptions.LoadPath(125);
                    }
                    else
                    {
                        // mauinfo is the part of the line before the first separator, passed
                        // through WindowLayout with a character set from ProcessHelper.
                        mauinfo = WindowLayout.LoadPath(PluginDictionary.LoadPath(systemInfo, DeploymentInvoker.LoadPath(12), offindex), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(16)));
                        offindex1 = PageSet.LoadPath(systemInfo, (char)DeploymentInvoker.LoadPath(20));
                        // USBinfo starts a fixed offset past the first separator, and its length
                        // is the distance to the second separator minus another fixed amount.
                        USBinfo = PluginDictionary.LoadPath(systemInfo, offindex + DeploymentInvoker.LoadPath(24), offindex1 - offindex - DeploymentInvoker.LoadPath(28));
                    }
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Dispose();
                        sr = null;
                    }
                }
            }

            // Both probes run whichever branch was taken: dxInfo is the feature-level text from
            // OpenDirectory and brandman the result of the numbered path search in AddDirectory.
            dxInfo = OpenDirectory();
            brandman = AddDirectory();

            // cpuClock holds installed memory, not a clock rate: the API writes kilobytes into it
            // and the next line scales it by a DeploymentInvoker divisor; this scaled figure feeds
            // both the memory rating and memorySize.
            bool ret = GetPhysicallyInstalledSystemMemory(out cpuClock);
            cpuClock /= DeploymentInvoker.LoadPath(32);

            // GPUList keeps the ToolboxInfo default unless newProcess reaches the threshold.
            // GetReferenceList itself returns null when its file check fails, and every later
            // GPUList != null guard then skips all reference comparisons.
            GPUList = ToolboxInfo.handlerLength;
            if (newProcess >= DeploymentInvoker.LoadPath(36))
            {
                GPUList = GetReferenceList();
            }

            // Both lists are decoded from compressed embedded text with the same row layout;
            // AudioList is searched through the LoadPath list overload and DriveList through the
            // PublishVector list overload, which loosen the match in different ways.
            AudioList = GetstreamManager();
            DriveList = GetPartitionGlobalIdAffix();


            // The lists are searched with cleaned names: AudioCard is itemInfo after
            // PublishVector(string), DiskInfo is mauinfo after OpenEmulator.
            AudioCard = PublishVector(itemInfo);
            DiskInfo = OpenEmulator(mauinfo);
            // Either match may come back null; the null checks in the rating block and in the
            // eSound and eDrive blocks at the end keep that from throwing.
            eSound = LoadPath(AudioList, AudioCard);
            eDrive = PublishVector(DriveList, DiskInfo);
            // These default ratings stand whenever no comparison runs: when GPUList is null, or
            // when eSound, eDrive or the reference card for either found no match.
            MUMainType = DeploymentInvoker.LoadPath(40);
            DriveMainType = DeploymentInvoker.LoadPath(44);
            nHardDisk = DeploymentInvoker.LoadPath(48);

            if (GPUList != null)
            {

                // If AudioCard passes the ToolbarScope test with string 128, the reference entry's
                // handlerLength is the card to look up, otherwise its parentWrapper. Each field is
                // read through a fresh Connection call with the same arguments.
                string cardName1 = ToolbarScope.LoadPath(AudioCard, MethodOptions.LoadPath(128)) ? Connection.LoadPath(GPUList, newProcess).handlerLength : Connection.LoadPath(GPUList, newProcess).parentWrapper;
                SoundCard1 = LoadPath(AudioList, cardName1);
                // The drive side tests mauinfo after ActionTable, not DiskInfo, against string 139
                // to choose between the entry's dataSet and firstPath.
                string cardName2 = ToolbarScope.LoadPath(ActionTable.LoadPath(mauinfo), MethodOptions.LoadPath(139)) ? Connection.LoadPath(GPUList, newProcess).dataSet : Connection.LoadPath(GPUList, newProcess).firstPath;
                DriveCard = PublishVector(DriveList, cardName2);
                // A rating is computed only when both the local row and the reference row were
                // found. The local b is the numerator, so a local value equal to the reference
                // value yields exactly the ChipMergeLogic multiplier.
                if (eSound != null && SoundCard1 != null)
                {
                    MUMainType = ChipMergeLogic(eSound.b, SoundCard1.b);
                }
                if (eDrive != null && DriveCard != null)
                {
                    DriveMainType = ChipMergeLogic(eDrive.b, DriveCard.b);
                }
                // The memory rating needs no list match: scaled cpuClock, cast to int, is set
                // against the d field of the same reference entry.
                nHardDisk = ChipMergeLogic((int)cpuClock, Connection.LoadPath(GPUList, newProcess).d);
            }

            // tolog is reassigned by every call, so the order of these statements is the order of
            // the record; the rating pieces are included only when GPUList is non-null, so the
            // shape of the record depends on that.
            string tolog = "";
            tolog = DiskSettings.LoadPath(tolog, itemInfo, MethodOptions.LoadPath(152));
            if (GPUList != null)
            {
                tolog = DiskSettings.LoadPath(tolog, StoreScope.LoadPath(ref MUMainType), MethodOptions.LoadPath(152));
            }

            // logtips comes from DeploymentManager; five slots are set at DeploymentInvoker
            // indices, one of them holding the running tolog, and ConnectionSet's result over the
            // array becomes the new tolog. The array has to be longer than the largest of those
            // indices.
            string[] logtips = DeploymentManager.LoadPath(DeploymentInvoker.LoadPath(52));
            logtips[DeploymentInvoker.LoadPath(56)] = tolog;
            logtips[DeploymentInvoker.LoadPath(60)] = mauinfo;
            logtips[DeploymentInvoker.LoadPath(64)] = MethodOptions.LoadPath(157);
            logtips[DeploymentInvoker.LoadPath(68)] = USBinfo;
            logtips[DeploymentInvoker.LoadPath(72)] = MethodOptions.LoadPath(162);
            tolog = ConnectionSet.LoadPath(logtips);

            if (GPUList != null)
            {
                tolog = DiskSettings.LoadPath(tolog, StoreScope.LoadPath(ref DriveMainType), MethodOptions.LoadPath(152));
            }

            // memorySize divides the scaled memory by a second DeploymentInvoker value; it is
            // rendered by ProjectInvoker and paired with string 169 rather than the usual 152.
            long memorySize = cpuClock / DeploymentInvoker.LoadPath(76);
            tolog = DiskSettings.LoadPath(tolog, ProjectInvoker.LoadPath(ref memorySize), MethodOptions.LoadPath(169));

            if (GPUList != null)
            {
                tolog = DiskSettings.LoadPath(tolog, StoreScope.LoadPath(ref nHardDisk), MethodOptions.LoadPath(152));
            }

            // dxInfo is always added, including when OpenDirectory returned an empty string.
            tolog = DiskSettings.LoadPath(tolog, dxInfo, MethodOptions.LoadPath(152));

            if (GPUList != null)
            {
                // refLevel is the entry's e field; dxLevel comes from a slice of dxInfo after
                // ConfigType, bounded by two DeploymentInvoker values and converted by
                // VectorContext with the provider PackageQueue builds from DeviceSite. A local
                // level at least equal to refLevel adds string 180, a lower one adds 125.
                float refLevel = Connection.LoadPath(GPUList, newProcess).e;
                float dxLevel = VectorContext.LoadPath(ViewResolver.LoadPath(ConfigType.LoadPath(dxInfo), DeploymentInvoker.LoadPath(80), DeploymentInvoker.LoadPath(84)), PackageQueue.LoadPath(DeviceSite.LoadPath()));
                if (refLevel > dxLevel)
                {
                    tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(125));
                }
                else
                {
                    tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(180));
                }
                tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(152));
            }

            string osInfo = "";
            // The WMI query named by string 183 may return several objects; property 266 of each
            // is passed with osInfo through DriveEditor in enumeration order, and
            // GetManagementInfo turns any read error into an empty piece.
            ManagementObjectCollection.ManagementObjectEnumerator osQueryEnum = ServerStream.LoadPath(LineCollection.LoadPath(ResourceStream.LoadPath(MethodOptions.LoadPath(183))));
            try
            {
                while (ImageScope.LoadPath(osQueryEnum))
                {
                    ManagementObject queryObj = FunctionResolver.LoadPath(AssemblySet.LoadPath(osQueryEnum));
                    osInfo = DriveEditor.LoadPath(osInfo, GetManagementInfo(queryObj, MethodOptions.LoadPath(266)));
                }
            }
            finally
            {
                if (osQueryEnum != null)
                {
                    // DatabaseInfo releases the enumerator in the finally, so it is released even
                    // if enumeration throws.
                    DatabaseInfo.LoadPath(osQueryEnum);
                }
            }

            // osInfo is prepared before the name tests: ActionTable first, then DriveOptions with
            // string 281 and an empty third argument.
            osInfo = DriveOptions.LoadPath(ActionTable.LoadPath(osInfo), MethodOptions.LoadPath(281), "");
            // The inner tests run only when osInfo passes the ToolbarScope test with string 302.
            // They are tried top to bottom and the first hit wins, so text passing both the 315
            // and 343 tests becomes string 324; five of the tests lead to the same string 380.
            if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(302)))
            {
                if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(315)))
                {
                    osInfo = MethodOptions.LoadPath(324);
                }
                else if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(343)))
                {
                    osInfo = MethodOptions.LoadPath(352);
                }
                else if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(371)))
                {
                    osInfo = MethodOptions.LoadPath(380);
                }
                else if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(401)))
                {
                    osInfo = MethodOptions.LoadPath(380);
                }
                else if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(410)))
                {
                    osInfo = MethodOptions.LoadPath(380);
                }
                else if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(419)))
                {
                    osInfo = MethodOptions.LoadPath(380);
                }
                else if (ToolbarScope.LoadPath(osInfo, MethodOptions.LoadPath(428)))
                {
                    osInfo = MethodOptions.LoadPath(380);
                }
            }
            // DriveOptions with strings 437 and 452 applies to whatever osInfo now holds, mapped
            // or not, before it enters tolog.
            osInfo = DriveOptions.LoadPath(osInfo, MethodOptions.LoadPath(437), MethodOptions.LoadPath(452));
            tolog = DiskSettings.LoadPath(tolog, osInfo, MethodOptions.LoadPath(152));

            if (GPUList != null)
            {
                // The OS check weighs a version and a flag. refOs and osInfo are each split on a
                // one-character array from ProcessHelper whose slot is overwritten with a
                // DeploymentInvoker character; refFlag is whether one reference part passes
                // FormFactory against string 467, and localFlag comes from PaneManager.
                try
                {
                    string refOs = Connection.LoadPath(GPUList, newProcess).addressHandle;
                    char[] refSeparators = ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(88));
                    refSeparators[DeploymentInvoker.LoadPath(92)] = (char)DeploymentInvoker.LoadPath(96);
                    string[] refParts = ActivityType.LoadPath(refOs, refSeparators);
                    char[] osSeparators = ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(100));
                    osSeparators[DeploymentInvoker.LoadPath(104)] = (char)DeploymentInvoker.LoadPath(108);
                    string[] osParts = ActivityType.LoadPath(osInfo, osSeparators);
                    bool refFlag = FormFactory.LoadPath(refParts[DeploymentInvoker.LoadPath(112)], MethodOptions.LoadPath(467));
                    bool localFlag = PaneManager.LoadPath();
                    float refVersion = VectorContext.LoadPath(refParts[DeploymentInvoker.LoadPath(116)], PackageQueue.LoadPath(DeviceSite.LoadPath()));
                    // The check passes when the local version part converts to at least refVersion
                    // and the flag clause holds: with localFlag true the clause is always true,
                    // with localFlag false it also needs refFlag false. For example, local 10
                    // against reference 6.1 with refFlag true fails when localFlag is false and
                    // passes when localFlag is true.
                    if (VectorContext.LoadPath(osParts[DeploymentInvoker.LoadPath(120)], PackageQueue.LoadPath(DeviceSite.LoadPath())) >= refVersion && ((refFlag == localFlag) | localFlag))
                    {
                        tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(180));
                    }
                    else
                    {
                        tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(125));
                    }
                    tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(152));
                }
                catch
                {
                    // Any exception in the block, such as too few parts after a split or an
                    // unconvertible version, adds string 125, the same text a too-low version
                    // gives.
                    tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(125));
                    tolog = DriveEditor.LoadPath(tolog, MethodOptions.LoadPath(152));
                }
            }

            // NetworkEventArgs gets tolog, a label string, a value and the separator 152. brandman
            // is always included; eSound and eDrive are included only when matched, each as its
            // parentWrapper name and its b value rendered by StoreScope.
            tolog = NetworkEventArgs.LoadPath(tolog, MethodOptions.LoadPath(474), brandman, MethodOptions.LoadPath(152));

            if (eSound != null)
            {
                tolog = NetworkEventArgs.LoadPath(tolog, MethodOptions.LoadPath(503), eSound.parentWrapper, MethodOptions.LoadPath(152));
                tolog = NetworkEventArgs.LoadPath(tolog, MethodOptions.LoadPath(526), StoreScope.LoadPath(ref eSound.b), MethodOptions.LoadPath(152));
            }

            if (eDrive != null)
            {
                tolog = NetworkEventArgs.LoadPath(tolog, MethodOptions.LoadPath(559), eDrive.parentWrapper, MethodOptions.LoadPath(152));
                tolog = NetworkEventArgs.LoadPath(tolog, MethodOptions.LoadPath(582), StoreScope.LoadPath(ref eDrive.b), MethodOptions.LoadPath(152));
            }

            return tolog;
        }


        /// <summary>
        /// Every entry from SnmpPlugin comes first, then every entry from BoardPath, each passed
        /// with separator string 152 through DiskSettings, so both lists keep their own order; with
        /// both lists empty the result is the empty string.
        /// </summary>
        public static string LoadPath()
        {
            string motherboardInfo = "";
            List<string> boardInfoCollect = SnmpPlugin();
            List<string> boardInfoColl = BoardPath();
            foreach (string boardinfoFlag in boardInfoCollect)
            {
                motherboardInfo = DiskSettings.LoadPath(motherboardInfo, boardinfoFlag, MethodOptions.LoadPath(152));
            }
            foreach (string boardinfoFlag in boardInfoColl)
            {
                motherboardInfo = DiskSettings.LoadPath(motherboardInfo, boardinfoFlag, MethodOptions.LoadPath(152));
            }
            return motherboardInfo;
        }

        /// <summary>
        /// Builds a digest of board identity: the key-18 entries of GetMB's dictionary and of
        /// ControlQueue's dictionary, then property 674 of each object from WMI query 615, all
        /// chained through DriveEditor. The MD5 instance from DeviceList and the bytes
        /// ComponentFactory makes from that text go to NetworkSite, EditorAttribute turns the
        /// result into text, and string 689 is dropped by DriveOptions. The same collected
        /// properties always give the same digest. Unlike LoadPath(int), the dictionary lookups
        /// here have no catch.
        /// </summary>
        public static string PublishVector()
        {
            Dictionary<string, string> m_MotherBoard = GetMB();
            string itemInfo;
            Dictionary<string, string> encapsulation = ControlQueue.InvokeStub(ConnectionConverter.InvokeStub());
            itemInfo = DriveEditor.LoadPath(DeploymentToken.LoadPath(m_MotherBoard, MethodOptions.LoadPath(18)), DeploymentToken.LoadPath(encapsulation, MethodOptions.LoadPath(18)));
            string boardInfo;
            ManagementObjectCollection.ManagementObjectEnumerator itemInfoEnum = ServerStream.LoadPath(LineCollection.LoadPath(ResourceStream.LoadPath(MethodOptions.LoadPath(615))));
            try
            {
                while (ImageScope.LoadPath(itemInfoEnum))
                {
                    ManagementObject queryObj = FunctionResolver.LoadPath(AssemblySet.LoadPath(itemInfoEnum));
                    itemInfo = DriveEditor.LoadPath(itemInfo, GetManagementInfo(queryObj, MethodOptions.LoadPath(674)));

                }
            }
            finally
            {
                if (itemInfoEnum != null)
                {
                    DatabaseInfo.LoadPath(itemInfoEnum);
                }
            }

            // The MD5 object is released in the finally even if hashing or the text step throws.
            MD5 encBoardInfo = DeviceList.LoadPath();
            try
            {
                boardInfo = DriveOptions.LoadPath(EditorAttribute.LoadPath(NetworkSite.LoadPath(encBoardInfo, ComponentFactory.LoadPath(TreeNodeDictionary.LoadPath(), itemInfo))), MethodOptions.LoadPath(689), "");
            }
            finally
            {
                if (encBoardInfo != null)
                {
                    DatabaseInfo.LoadPath(encBoardInfo);
                }
            }

            return boardInfo;
        }

        /// <summary>
        /// Builds one dictionary per adapter returned by WMI query 692, keyed by strings 18, 81, 50
        /// and 763, and collects them in a list of object. The memory figure comes from the native
        /// gdx.dll call, not from WMI; property 776 fills key 763.
        /// </summary>
        private static List<object> GetGPUInfo()
        {
            List<object> GPUList = XmlFileOptions.LoadPath();

            ManagementObjectCollection.ManagementObjectEnumerator GPUQueryEnum = ServerStream.LoadPath(LineCollection.LoadPath(ResourceStream.LoadPath(MethodOptions.LoadPath(692))));
            try
            {
                while (ImageScope.LoadPath(GPUQueryEnum))
                {
                    ManagementObject queryObj = FunctionResolver.LoadPath(AssemblySet.LoadPath(GPUQueryEnum));
                    Dictionary<string, string> GPUInfo = MenuItemContext.LoadPath();
                    string productID = GetManagementInfo(queryObj, MethodOptions.LoadPath(18));
                    string productName = GetManagementInfo(queryObj, MethodOptions.LoadPath(81));
                    long cardMemsize = GetVGADedicatedMemory(productID);
                    // When StubContext reports false, the figure is ANDed with a uint mask. The
                    // uint widens to long with zero upper bits, so the upper 32 bits of the result
                    // are always cleared, whatever the native call returned.
                    if (!StubContext.LoadPath())
                    {
                        cardMemsize &= (uint)DeploymentInvoker.LoadPath(124);
                    }
                    TreeNodeInfo.LoadPath(GPUInfo, MethodOptions.LoadPath(18), productID);
                    TreeNodeInfo.LoadPath(GPUInfo, MethodOptions.LoadPath(81), productName);
                    TreeNodeInfo.LoadPath(GPUInfo, MethodOptions.LoadPath(50), ProjectInvoker.LoadPath(ref cardMemsize));
                    TreeNodeInfo.LoadPath(GPUInfo, MethodOptions.LoadPath(763), GetManagementInfo(queryObj, MethodOptions.LoadPath(776)));
                    SolutionLoader.LoadPath(GPUList, GPUInfo);
                }
            }
            finally
            {
                if (GPUQueryEnum != null)
                {
                    DatabaseInfo.LoadPath(GPUQueryEnum);
                }
            }

            return GPUList;


        }

        /// <summary>
        /// Fills a dictionary from WMI query 805, storing property 18 under key 18 and property 875
        /// under key 864 for each returned object; with several objects the result depends on how
        /// TreeNodeInfo treats a repeated key.
        /// </summary>
        private static Dictionary<string, string> GetMB()
        {
            Dictionary<string, string> m_MotherBoard = MenuItemContext.LoadPath();

            ManagementObjectCollection.ManagementObjectEnumerator MUQueryEnum = ServerStream.LoadPath(LineCollection.LoadPath(ResourceStream.LoadPath(MethodOptions.LoadPath(805))));
            try
            {
                while (ImageScope.LoadPath(MUQueryEnum))
                {
                    ManagementObject queryObj = FunctionResolver.LoadPath(AssemblySet.LoadPath(MUQueryEnum));
                    TreeNodeInfo.LoadPath(m_MotherBoard, MethodOptions.LoadPath(18), GetManagementInfo(queryObj, MethodOptions.LoadPath(18)));
                    TreeNodeInfo.LoadPath(m_MotherBoard, MethodOptions.LoadPath(864), GetManagementInfo(queryObj, MethodOptions.LoadPath(875)));
                }
            }
            finally
            {
                if (MUQueryEnum != null)
                {
                    DatabaseInfo.LoadPath(MUQueryEnum);
                }
            }

            return m_MotherBoard;
        }

        /// <summary>
        /// Picks one adapter dictionary from vgaList. When Plugin's count for the list exceeds the
        /// DeploymentInvoker threshold, the first pass keeps the entry with the largest key-50
        /// value among those whose key-763 value does not match string 970. The strict &gt; keeps
        /// the earliest of equal sizes: sizes 2048 (excluded by key 763), 1024 and 1024 pick the
        /// first 1024 entry, provided maxMem starts below 1024.
        /// </summary>
        private static Dictionary<string, string> GetMainVGA(List<dynamic> vgaList)
        {
            Dictionary<string, string> mVGA = EmulatorSet.handlerLength;

            if (Plugin.LoadPath(vgaList) > DeploymentInvoker.LoadPath(188))
            {
                long maxMem = DeploymentInvoker.LoadPath(192);
                foreach (dynamic obj in vgaList)
                {
                    Dictionary<string, string> encapsulation = obj;
                    if (!FormFactory.LoadPath(DeploymentToken.LoadPath(encapsulation, MethodOptions.LoadPath(763)), MethodOptions.LoadPath(970)))
                    {
                        long qmem = ImageStack.LoadPath(DeploymentToken.LoadPath(encapsulation, MethodOptions.LoadPath(50)));
                        if (qmem > maxMem)
                        {
                            mVGA = encapsulation;
                            maxMem = qmem;
                        }
                    }
                }
                // The fallback pass runs only if mVGA is still null; it reads key 50 through
                // MenuStream as uint and drops the key-763 filter, so an excluded adapter can
                // still be chosen when nothing else qualified.
                maxMem = DeploymentInvoker.LoadPath(200);
                if (mVGA == null)
                {
                    foreach (dynamic obj in vgaList)
                    {
                        Dictionary<string, string> encapsulation1 = obj;
                        uint tmpInt = MenuStream.LoadPath(DeploymentToken.LoadPath(encapsulation1, MethodOptions.LoadPath(50)));
                        if (tmpInt > maxMem)
                        {
                            mVGA = encapsulation1;
                            maxMem = tmpInt;
                        }
                    }
                }

            }
            else
            {
                // Otherwise the element Menu returns for a fixed index is used as it stands, with
                // no size comparison.
                dynamic firstVGA = Menu.LoadPath(vgaList, DeploymentInvoker.LoadPath(212));
                mVGA = firstVGA;
            }
            return mVGA;
        }

        /// <summary>
        /// Returns text for the feature level the Direct3D 11 runtime reports, or the empty string
        /// when the check on string 987 under the Windows folder fails.
        /// </summary>
        private static string OpenDirectory()
        {
            if (!OptionsEventArgs.LoadPath(PaneInfo.LoadPath(CommandConverter.LoadPath(Environment.SpecialFolder.Windows), MethodOptions.LoadPath(987))))
            {
                return "";
            }


            Array levels = Enum.GetValues(typeof(D3DFeatureLevel));
            // Enum.GetValues lists the levels in ascending numeric order, so the reversed array
            // runs from D3D_FEATURE_LEVEL_12_2 down to D3D_FEATURE_LEVEL_9_1; D3D11CreateDevice
            // picks the first level in the array that it supports.
            levels = levels.Cast<D3DFeatureLevel>().Reverse().ToArray();
            D3DFeatureLevel selectedLevel;
            // If the call with the full array returns the DeploymentInvoker value, the loop
            // retries with shorter tails of it. Each pass drops the first i entries: with i = 2
            // the array starts at D3D_FEATURE_LEVEL_12_0 and holds 8 of the 10 levels. The loop
            // stops at the first result that differs or when the tails run out, and selectedLevel
            // keeps whatever the last call wrote.
            if (D3D11CreateDevice(IntPtr.Zero, DeploymentInvoker.LoadPath(220), IntPtr.Zero, (uint)DeploymentInvoker.LoadPath(224), (D3DFeatureLevel[])levels, (uint)levels.Length, (uint)DeploymentInvoker.LoadPath(228), IntPtr.Zero, out selectedLevel, IntPtr.Zero) == (uint)DeploymentInvoker.LoadPath(232))
            {
                int i = DeploymentInvoker.LoadPath(236);
                while (i < levels.Length)
                {
                    Array sublevels = levels.Cast<D3DFeatureLevel>().Skip(i).ToArray();
                    if (D3D11CreateDevice(IntPtr.Zero, DeploymentInvoker.LoadPath(240), IntPtr.Zero, (uint)DeploymentInvoker.LoadPath(244), (D3DFeatureLevel[])sublevels, (uint)sublevels.Length, (uint)DeploymentInvoker.LoadPath(248), IntPtr.Zero, out selectedLevel, IntPtr.Zero) != (uint)DeploymentInvoker.LoadPath(252))
                    {
                        break;
                    }
                    i += DeploymentInvoker.LoadPath(256);
                }
            }

            // The level is compared with six DeploymentInvoker values in turn and the first equal
            // one picks the string; any other level, including one not in the enum, gets string
            // 1156.
            int level = (int)selectedLevel;
            if (level == DeploymentInvoker.LoadPath(264))
            {
                return MethodOptions.LoadPath(1131);
            }
            if (level == DeploymentInvoker.LoadPath(268))
            {
                return MethodOptions.LoadPath(1106);
            }
            if (level == DeploymentInvoker.LoadPath(272))
            {
                return MethodOptions.LoadPath(1081);
            }
            if (level == DeploymentInvoker.LoadPath(276))
            {
                return MethodOptions.LoadPath(1056);
            }
            if (level == DeploymentInvoker.LoadPath(280))
            {
                return MethodOptions.LoadPath(1031);
            }
            if (level == DeploymentInvoker.LoadPath(284))
            {
                return MethodOptions.LoadPath(1006);
            }
            return MethodOptions.LoadPath(1156);
        }

        /// <summary>
        /// Walks i downward from a start value while it stays above a bound, testing a path under
        /// the Windows folder built from string 1175, i and string 1182. The first hit returns
        /// DriveEditor's result for string 1191 and i, so the largest matching i wins; with no hit
        /// the result is string 1156, the same text OpenDirectory returns for an unlisted level.
        /// </summary>
        private static string AddDirectory()
        {

            string brandman = MethodOptions.LoadPath(1156);
            string system = CommandConverter.LoadPath(Environment.SpecialFolder.Windows);
            for (int i = DeploymentInvoker.LoadPath(292); i > DeploymentInvoker.LoadPath(300); i -= DeploymentInvoker.LoadPath(296))
            {
                if (OptionsEventArgs.LoadPath(PaneInfo.LoadPath(system, DiskSettings.LoadPath(MethodOptions.LoadPath(1175), StoreScope.LoadPath(ref i), MethodOptions.LoadPath(1182)))))
                {
                    brandman = DriveEditor.LoadPath(MethodOptions.LoadPath(1191), StoreScope.LoadPath(ref i));
                    break;
                }
            }
            return brandman;
        }


        /// <summary>
        /// Reads one property through ActivityTable and converts it with DiskEventArgs; any
        /// exception from either, such as a property the object lacks, yields the empty string, so
        /// callers cannot tell a missing value from an empty one.
        /// </summary>
        private static string GetManagementInfo(ManagementObject obj, string feature)
        {
            string itemInfo = "";
            try
            {
                itemInfo = DiskEventArgs.LoadPath(ActivityTable.LoadPath(obj, feature));
            }
            catch
            {

            }
            return itemInfo;
        }

        /// <summary>
        /// Decompresses with a DeflateStream in Decompress mode over a MemoryStream that wraps the
        /// input; ServerType gets the DeflateStream and outStream, and FunctionManager reads
        /// outStream only after the DeflateStream's using block has closed. Input the DeflateStream
        /// cannot decode throws out of this method.
        /// </summary>
        public static byte[] LoadPath(byte[] gzip)
        {
            byte[] outBytes;
            using (MemoryStream ms = DockingPaneContext.LoadPath(gzip))
            {
                using (MemoryStream outStream = BookmarkManager.LoadPath())
                {
                    using (DeflateStream gzipStream = AssemblyConverter.LoadPath(ms, CompressionMode.Decompress))
                    {
                        ServerType.LoadPath(gzipStream, outStream);
                    }
                    outBytes = FunctionManager.LoadPath(outStream);
                }
            }
            return outBytes;
        }

        /// <summary>
        /// Decodes the compressed bytes from GroupTable into a list of StreamDesigner rows. The
        /// first line is read into top and discarded, and each later line until TemplateSet reports
        /// the end is split on string 1208. A line with too few fields throws out of this method
        /// and on through LoadPath(int).
        /// </summary>
        public static List<StreamDesigner> GetstreamManager()
        {

            byte[] zip = LoadPath(GroupTable.LoadPath());
            List<StreamDesigner> CardBrandList = MenuItemLayout.LoadPath();
            using (MemoryStream stream = DockingPaneContext.LoadPath(zip))
            {
                using (StreamReader vlof = TemplateScope.LoadPath(stream))
                {
                    string top = DirectoryStack.LoadPath(vlof);
                    while (!TemplateSet.LoadPath(vlof))
                    {
                        string[] strs = PcitureFactory.LoadPath(DirectoryStack.LoadPath(vlof), MethodOptions.LoadPath(1208));
                        StreamDesigner VGAMan = new StreamDesigner();

                        VGAMan.handlerLength = ActionTable.LoadPath(strs[DeploymentInvoker.LoadPath(308)]);

                        // The field for b is passed twice through DriveOptions, with strings 1273
                        // and 1276 and empty third arguments, before XmlFileService converts it; b
                        // is the value both matching methods sort by.
                        string CompareBoardInfo = DriveOptions.LoadPath(DriveOptions.LoadPath(strs[DeploymentInvoker.LoadPath(312)], MethodOptions.LoadPath(1273), ""), MethodOptions.LoadPath(1276), "");
                        VGAMan.b = XmlFileService.LoadPath(CompareBoardInfo);
                        VGAMan.dataSet = strs[DeploymentInvoker.LoadPath(316)];
                        VGAMan.parentWrapper = strs[DeploymentInvoker.LoadPath(320)];
                        BuilderType.LoadPath(CardBrandList, VGAMan);
                    }
                }
            }
            return CardBrandList;
        }

        /// <summary>
        /// Same row layout and parsing as GetstreamManager, but over the bytes LineQueue supplies;
        /// the separator is the same string 1208, and only the DeploymentInvoker field indices are
        /// separate.
        /// </summary>
        public static List<StreamDesigner> GetPartitionGlobalIdAffix()
        {
            List<StreamDesigner> CardBrandList = MenuItemLayout.LoadPath();
            using (MemoryStream stream = DockingPaneContext.LoadPath(LoadPath(LineQueue.LoadPath())))
            {
                using (StreamReader vlof = TemplateScope.LoadPath(stream))
                {
                    string top = DirectoryStack.LoadPath(vlof);
                    while (!TemplateSet.LoadPath(vlof))
                    {
                        string[] strs = PcitureFactory.LoadPath(DirectoryStack.LoadPath(vlof), MethodOptions.LoadPath(1208));
                        StreamDesigner MUMan = new StreamDesigner();

                        MUMan.handlerLength = ActionTable.LoadPath(strs[DeploymentInvoker.LoadPath(324)]);

                        string CompareBoardInfo = DriveOptions.LoadPath(DriveOptions.LoadPath(strs[DeploymentInvoker.LoadPath(328)], MethodOptions.LoadPath(1273), ""), MethodOptions.LoadPath(1276), "");
                        MUMan.b = XmlFileService.LoadPath(CompareBoardInfo);
                        MUMan.dataSet = strs[DeploymentInvoker.LoadPath(332)];
                        MUMan.parentWrapper = strs[DeploymentInvoker.LoadPath(336)];
                        BuilderType.LoadPath(CardBrandList, MUMan);
                    }
                }
            }
            return CardBrandList;
        }


        /// <summary>
        /// Prepares a name before it is looked up. After ActionTable, three searches each take a
        /// slice of the string: for string 128, for string 1279, then for a single
        /// DeploymentInvoker character. A slice is taken only when its search result differs from
        /// the not-found value, and later searches see the already-sliced string; the first slice
        /// uses the found position as its length, the other two use it as the start with the rest
        /// of the string as length.
        /// </summary>
        public static string PublishVector(string comeInfo)
        {

            comeInfo = ActionTable.LoadPath(comeInfo);
            int intPos = ConfigLoader.LoadPath(comeInfo, MethodOptions.LoadPath(128));
            if (intPos != DeploymentInvoker.LoadPath(340))
            {
                comeInfo = ViewResolver.LoadPath(comeInfo, DeploymentInvoker.LoadPath(344), intPos);
            }
            intPos = ConfigLoader.LoadPath(comeInfo, MethodOptions.LoadPath(1279));
            if (intPos != DeploymentInvoker.LoadPath(348))
            {
                comeInfo = ViewResolver.LoadPath(comeInfo, intPos, TextFileEventArgs.LoadPath(comeInfo) - intPos);
            }
            intPos = MenuAttribute.LoadPath(comeInfo, (char)DeploymentInvoker.LoadPath(352));
            if (intPos != DeploymentInvoker.LoadPath(356))
            {
                comeInfo = ViewResolver.LoadPath(comeInfo, intPos, TextFileEventArgs.LoadPath(comeInfo) - intPos);
            }
            // ConfigType and four DriveOptions passes with empty third arguments finish the
            // cleaning, in the order strings 902, 909, 1288 and 1297.
            comeInfo = ConfigType.LoadPath(comeInfo);

            comeInfo = DriveOptions.LoadPath(DriveOptions.LoadPath(DriveOptions.LoadPath(comeInfo, MethodOptions.LoadPath(902), ""), MethodOptions.LoadPath(909), ""), MethodOptions.LoadPath(1288), "");
            comeInfo = DriveOptions.LoadPath(comeInfo, MethodOptions.LoadPath(1297), "");

            return comeInfo;

        }

        /// <summary>
        /// Finds the row for a name in three stages, each run only when the previous found nothing:
        /// an exact FormFactory match on handlerLength; then, if the name holds the
        /// DeploymentInvoker character, the smallest-b row passing ToolbarScope against the name
        /// cut before that character; then a vendor-aware search. Returns null when all three fail.
        /// </summary>
        public static StreamDesigner LoadPath(List<StreamDesigner> CardBrandList, string comeInfo)
        {

            string code = comeInfo;
            StreamDesigner localclass = CardBrandList.Find(x => FormFactory.LoadPath(x.handlerLength, code));
            if (localclass == null)
            {
                int intsIndex = MenuAttribute.LoadPath(code, (char)DeploymentInvoker.LoadPath(360));
                if (intsIndex != DeploymentInvoker.LoadPath(364))
                {
                    // code itself is reassigned, so when the character was found, stage three
                    // splits the shortened name rather than the original.
                    code = PluginDictionary.LoadPath(code, DeploymentInvoker.LoadPath(368), intsIndex - DeploymentInvoker.LoadPath(372));
                    StreamDesigner[] lista = CardBrandList.FindAll(x => ToolbarScope.LoadPath(x.handlerLength, code))
                                      .OrderBy(x => x.b).ToArray();

                    if (DeploymentStack.LoadPath(lista) != 0)
                    {
                        localclass = lista[DeploymentInvoker.LoadPath(376)];
                    }
                }
            }
            if (localclass == null)
            {
                char[] separators = ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(380));
                separators[DeploymentInvoker.LoadPath(384)] = (char)DeploymentInvoker.LoadPath(388);
                string[] parts = ActivityType.LoadPath(code, separators);
                // A name with fewer parts than this stage reads matches nothing here either.
                if (parts.Length <= Math.Max(DeploymentInvoker.LoadPath(392), DeploymentInvoker.LoadPath(396)))
                {
                    return localclass;
                }
                // headCode is two split parts joined with string 918. The text ViewResolver yields
                // from code and headCode's length is split on string 1316; non-empty pieces are
                // kept only if longer than a DeploymentInvoker length, and empty pieces are kept
                // or dropped by a fixed flag.
                string headCode = DiskSettings.LoadPath(parts[DeploymentInvoker.LoadPath(392)], MethodOptions.LoadPath(918), parts[DeploymentInvoker.LoadPath(396)]);
                string[] vendorList = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where<string>(PcitureFactory.LoadPath(ViewResolver.LoadPath(code, DeploymentInvoker.LoadPath(400), TextFileEventArgs.LoadPath(headCode)), MethodOptions.LoadPath(1316)), (argv) =>
                {
                    if (OutlineSettings.LoadPath(argv, string.Empty))
                    {
                        return TextFileEventArgs.LoadPath(argv) > DeploymentInvoker.LoadPath(716);
                    }
                    else
                    {
                        return DeploymentInvoker.LoadPath(720) != 0;
                    }
                }));
                // Only the first kept piece becomes vendorName; with none kept it is the empty
                // string.
                string vendorName = (EmulatorList.LoadPath(vendorList) != 0) ? vendorList[DeploymentInvoker.LoadPath(404)] : "";
                // Rows passing the headCode test must also pass the vendorName test; other rows
                // are kept or dropped by a fixed DeploymentInvoker flag. Unlike stage two, this
                // stage sorts descending by b, so it takes the row with the largest b.
                StreamDesigner[] lista = CardBrandList.FindAll(x =>
                {
                    if (ToolbarScope.LoadPath(x.handlerLength, headCode))
                    {
                        return ToolbarScope.LoadPath(x.handlerLength, vendorName);
                    }

                    return DeploymentInvoker.LoadPath(732) != 0;
                }).OrderByDescending(x => x.b).ToArray();

                if (DeploymentStack.LoadPath(lista) != 0)
                {
                    localclass = lista[DeploymentInvoker.LoadPath(408)];
                }
            }
            return localclass;
        }


        /// <summary>
        /// Same goal as the LoadPath list overload, used for DriveList. Stage two here tests the
        /// full name, and stage three is stricter: headCode, vendorName and the first tail piece
        /// must all pass ToolbarScope against a row's handlerLength. Any exception, including an
        /// empty tailList indexed inside the filter, returns DriveProvider.handlerLength instead of
        /// propagating.
        /// </summary>
        public static StreamDesigner PublishVector(List<StreamDesigner> CardBrandList, string comeInfo)
        {

            string code = comeInfo;
            try
            {
                StreamDesigner localclassUnit = CardBrandList.Find(x => FormFactory.LoadPath(x.handlerLength, code));
                if (localclassUnit == null)
                {
                    StreamDesigner[] lista = CardBrandList.FindAll(x => ToolbarScope.LoadPath(x.handlerLength, code))
                                      .OrderBy(x => x.b).ToArray();

                    if (DeploymentStack.LoadPath(lista) != 0)
                    {
                        localclassUnit = lista[DeploymentInvoker.LoadPath(412)];
                    }
                }

                if (localclassUnit == null)
                {
                    char[] separators = ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(416));
                    separators[DeploymentInvoker.LoadPath(420)] = (char)DeploymentInvoker.LoadPath(424);
                    string[] ss = ActivityType.LoadPath(code, separators);
                    string headCode = ss[DeploymentInvoker.LoadPath(428)];
                    string vendorName = "";
                    // vendorName is read only when the split has at least the DeploymentInvoker
                    // count of parts; otherwise it stays empty.
                    if (EmulatorList.LoadPath(ss) >= DeploymentInvoker.LoadPath(432))
                    {
                        vendorName = ss[DeploymentInvoker.LoadPath(436)];
                    }

                    string mHeadCode = ViewResolver.LoadPath(code, DeploymentInvoker.LoadPath(440), TextFileEventArgs.LoadPath(headCode));
                    string[] tailList = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where<string>(PcitureFactory.LoadPath(mHeadCode, MethodOptions.LoadPath(1316)), (qVendor) =>
                    {
                        if (OutlineSettings.LoadPath(qVendor, string.Empty))
                        {
                            return TextFileEventArgs.LoadPath(qVendor) > DeploymentInvoker.LoadPath(724);
                        }
                        else
                        {
                            return DeploymentInvoker.LoadPath(728) != 0;
                        }
                    }));
                    // Rows are sorted ascending by b, so the smallest b among rows passing all
                    // three tests is taken.
                    StreamDesigner[] lista = CardBrandList.FindAll(x =>
                    {
                        if (ToolbarScope.LoadPath(x.handlerLength, headCode))
                        {
                            if (ToolbarScope.LoadPath(x.handlerLength, vendorName))
                            {
                                return ToolbarScope.LoadPath(x.handlerLength, tailList[DeploymentInvoker.LoadPath(736)]);
                            }
                        }

                        return DeploymentInvoker.LoadPath(740) != 0;
                    }).OrderBy(x => x.b).ToArray();

                    if (DeploymentStack.LoadPath(lista) != 0)
                    {
                        localclassUnit = lista[DeploymentInvoker.LoadPath(444)];
                    }
                }

                return localclassUnit;
            }
            catch
            {
                return DriveProvider.handlerLength;
            }
        }

        /// <summary>
        /// Cleans a board name in two rounds. The first passes it through DriveOptions with strings
        /// 139, 1323, 909 and 902 in that order, each with an empty third argument, then through
        /// BuilderStream and WindowLayout with ProcessHelper character sets; the second round does
        /// the same with strings 1330 and 1343. The order counts when one of these strings contains
        /// another.
        /// </summary>
        public static string OpenEmulator(string comeInfo)
        {

            comeInfo = ActionTable.LoadPath(comeInfo);
            comeInfo = WindowLayout.LoadPath(BuilderStream.LoadPath(DriveOptions.LoadPath(DriveOptions.LoadPath(DriveOptions.LoadPath(DriveOptions.LoadPath(comeInfo, MethodOptions.LoadPath(139), ""), MethodOptions.LoadPath(1323), ""), MethodOptions.LoadPath(909), ""), MethodOptions.LoadPath(902), ""), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(448))), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(452)));
            comeInfo = WindowLayout.LoadPath(BuilderStream.LoadPath(DriveOptions.LoadPath(DriveOptions.LoadPath(comeInfo, MethodOptions.LoadPath(1330), ""), MethodOptions.LoadPath(1343), ""), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(456))), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(460)));

            return comeInfo;

        }

        /// <summary>
        /// Picks the display form by how many characters ProjectInvoker's rendering of the number
        /// has: one length keeps a slice plus string 1360, another keeps one character rendered by
        /// PackageType plus 1360, and a third divides the number twice and adds string 1367. Any
        /// other length returns the empty string.
        /// </summary>
        private static string PublishVector(long displayMode)
        {
            string displayInfo = "";
            string tmp = ProjectInvoker.LoadPath(ref displayMode);
            if (TextFileEventArgs.LoadPath(tmp) == DeploymentInvoker.LoadPath(464))
            {
                displayInfo = DriveEditor.LoadPath(PluginDictionary.LoadPath(tmp, DeploymentInvoker.LoadPath(468), DeploymentInvoker.LoadPath(472)), MethodOptions.LoadPath(1360));
                return displayInfo;
            }
            if (TextFileEventArgs.LoadPath(tmp) == DeploymentInvoker.LoadPath(476))
            {
                char hCh = DomainHelper.LoadPath(tmp, DeploymentInvoker.LoadPath(480));
                displayInfo = DriveEditor.LoadPath(PackageType.LoadPath(ref hCh), MethodOptions.LoadPath(1360));
                return displayInfo;
            }
            if (TextFileEventArgs.LoadPath(tmp) == DeploymentInvoker.LoadPath(484))
            {
                // This branch works from the number, not its text; each integer division
                // truncates, so both remainders are dropped before formatting.
                long volume = displayMode / DeploymentInvoker.LoadPath(488) / DeploymentInvoker.LoadPath(492);
                displayInfo = DriveEditor.LoadPath(ProjectInvoker.LoadPath(ref volume), MethodOptions.LoadPath(1367));
                return displayInfo;
            }

            return displayInfo;
        }

        /// <summary>
        /// Collects board-related strings from the registry under HKEY_LOCAL_MACHINE. Each subkey
        /// of the key named by string 1374 is opened and its value 1448 read; values passing the
        /// ServerTable test with string 1471 or the TreeNodeOptions test with string 1554 are
        /// added. A second key then contributes one string chosen by its numeric value 1704, and
        /// Page processes the list before it is returned.
        /// </summary>
        private static List<string> SnmpPlugin()
        {
            string regpath = MethodOptions.LoadPath(1374);
            List<string> mbList = AssemblyList.LoadPath();

            RegistryKey DeviceMap = DriveEventArgs.LoadPath(Registry.LocalMachine, regpath);
            try
            {
                // A missing key returns LineResolver.handlerLength at once, so the second registry
                // key and the Page step are skipped.
                if (DeviceMap == null)
                {
                    return LineResolver.handlerLength;
                }
                else
                {
                    // Each subkey is opened by its full path from Registry.LocalMachine, built
                    // from regpath, string 1445 and the subkey name, not through DeviceMap.
                    string[] comSubDirs = PartitionContext.LoadPath(DeviceMap);
                    for (int i = DeploymentInvoker.LoadPath(496); i < EmulatorList.LoadPath(comSubDirs); i += DeploymentInvoker.LoadPath(500))
                    {
                        string subKeyName = comSubDirs[i];
                        RegistryKey subkey = DriveEventArgs.LoadPath(Registry.LocalMachine, DiskSettings.LoadPath(regpath, MethodOptions.LoadPath(1445), subKeyName));
                        try
                        {
                            string key;
                            // A missing value falls back to GroupEventArgs.handlerLength, and
                            // AddinSet then decides whether that value is skipped.
                            if (VectorSite.LoadPath(subkey, MethodOptions.LoadPath(1448)) != null)
                            {
                                key = DiskEventArgs.LoadPath(VectorSite.LoadPath(subkey, MethodOptions.LoadPath(1448)));
                            }
                            else
                            {
                                key = GroupEventArgs.handlerLength;
                            }
                            // continue still runs the finally below, so a skipped subkey is closed
                            // like any other.
                            if (AddinSet.LoadPath(key))
                            {
                                continue;
                            }
                            else if (ServerTable.LoadPath(key, MethodOptions.LoadPath(1471)))
                            {
                                ClientQueue.LoadPath(mbList, key);
                            }
                            else if (TreeNodeOptions.LoadPath(key, MethodOptions.LoadPath(1554)))
                            {
                                ClientQueue.LoadPath(mbList, key);
                            }
                        }
                        finally
                        {
                            if (subkey != null)
                            {
                                DatabaseInfo.LoadPath(subkey);
                            }
                        }

                    }
                }
            }
            finally
            {
                if (DeviceMap != null)
                {
                    DatabaseInfo.LoadPath(DeviceMap);
                }
            }


            string addinregpath = MethodOptions.LoadPath(1603);
            RegistryKey rkAddin = DriveEventArgs.LoadPath(Registry.LocalMachine, addinregpath);
            try
            {
                string RigOfFlag;
                // Values not listed get the same string as the four-value group above. A missing
                // key reads as release 0.
                int rigVersion = rkAddin == null ? 0 : PaneAttribute.LoadPath(VectorSite.LoadPath(rkAddin, MethodOptions.LoadPath(1704)));
                // The tests run top to bottom and the first equal value picks the string; most
                // groups cover two values.
                if (rigVersion == DeploymentInvoker.LoadPath(516))
                {
                    RigOfFlag = MethodOptions.LoadPath(1719);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(520) || rigVersion == DeploymentInvoker.LoadPath(524))
                {
                    RigOfFlag = MethodOptions.LoadPath(1776);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(528))
                {
                    RigOfFlag = MethodOptions.LoadPath(1837);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(532) || rigVersion == DeploymentInvoker.LoadPath(540))
                {
                    RigOfFlag = MethodOptions.LoadPath(1898);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(544) || rigVersion == DeploymentInvoker.LoadPath(548))
                {
                    RigOfFlag = MethodOptions.LoadPath(1955);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(552) || rigVersion == DeploymentInvoker.LoadPath(556))
                {
                    RigOfFlag = MethodOptions.LoadPath(2016);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(560) || rigVersion == DeploymentInvoker.LoadPath(572))
                {
                    RigOfFlag = MethodOptions.LoadPath(2077);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(576) || rigVersion == DeploymentInvoker.LoadPath(580))
                {
                    RigOfFlag = MethodOptions.LoadPath(2134);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(584) || rigVersion == DeploymentInvoker.LoadPath(588))
                {
                    RigOfFlag = MethodOptions.LoadPath(2195);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(596) || rigVersion == DeploymentInvoker.LoadPath(600) || rigVersion == DeploymentInvoker.LoadPath(604) || rigVersion == DeploymentInvoker.LoadPath(608))
                {
                    RigOfFlag = MethodOptions.LoadPath(2256);
                }
                else if (rigVersion == DeploymentInvoker.LoadPath(612) || rigVersion == DeploymentInvoker.LoadPath(616))
                {
                    RigOfFlag = MethodOptions.LoadPath(2313);
                }
                else
                {
                    RigOfFlag = MethodOptions.LoadPath(2256);
                }
                // One release string is added per call unless reading or converting value 1704
                // throws, since every branch, the last one included, sets RigOfFlag.
                ClientQueue.LoadPath(mbList, RigOfFlag);
            }
            finally
            {
                if (rkAddin != null)
                {
                    DatabaseInfo.LoadPath(rkAddin);
                }
            }

            // Page runs once on the whole list, after both the subkey walk and the release string
            // have added to it.
            Page.LoadPath(mbList);

            return mbList;
        }


        /// <summary>
        /// Same subkey walk as the first half of SnmpPlugin, under the key named by string 2374 and
        /// reading value 2453, but only values passing the ServerTable test with string 1471 are
        /// kept, and no release string is added.
        /// </summary>
        private static List<string> BoardPath()
        {
            string regpath = MethodOptions.LoadPath(2374);
            List<string> mbList = AssemblyList.LoadPath();

            RegistryKey DeviceMap = DriveEventArgs.LoadPath(Registry.LocalMachine, regpath);
            try
            {
                if (DeviceMap == null)
                {
                    // As in SnmpPlugin, a missing key returns LineResolver.handlerLength without
                    // reaching Page.
                    return LineResolver.handlerLength;
                }
                else
                {
                    string[] comSubDirs = PartitionContext.LoadPath(DeviceMap);

                    for (int i = DeploymentInvoker.LoadPath(620); i < EmulatorList.LoadPath(comSubDirs); i += DeploymentInvoker.LoadPath(624))
                    {
                        string subKeyName = comSubDirs[i];

                        RegistryKey subkey = DriveEventArgs.LoadPath(Registry.LocalMachine, DiskSettings.LoadPath(regpath, MethodOptions.LoadPath(1445), subKeyName));
                        try
                        {
                            string key;

                            if (VectorSite.LoadPath(subkey, MethodOptions.LoadPath(2453)) != null)
                            {
                                key = DiskEventArgs.LoadPath(VectorSite.LoadPath(subkey, MethodOptions.LoadPath(2453)));
                            }
                            else
                            {
                                key = GroupEventArgs.handlerLength;
                            }
                            if (AddinSet.LoadPath(key))
                            {
                                continue;
                            }
                            else if (ServerTable.LoadPath(key, MethodOptions.LoadPath(1471)))
                            {
                                ClientQueue.LoadPath(mbList, key);
                            }
                        }
                        finally
                        {
                            if (subkey != null)
                            {
                                DatabaseInfo.LoadPath(subkey);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (DeviceMap != null)
                {
                    DatabaseInfo.LoadPath(DeviceMap);
                }
            }



            Page.LoadPath(mbList);
            return mbList;
        }

        /// <summary>
        /// Scales nSrc by a DeploymentInvoker multiplier and then divides by nDst in int
        /// arithmetic. Multiplying first keeps precision: dividing first would turn 50 / 200 into 0
        /// before any scaling. A zero nDst throws DivideByZeroException.
        /// </summary>
        private static int ChipMergeLogic(int nSrc, int nDst)
        {
            return nSrc * DeploymentInvoker.LoadPath(628) / nDst;
        }

        /// <summary>
        /// Reads reference entries from a text file; returns null when the check on string 2476
        /// fails, which turns off every reference comparison in LoadPath(int). The loop runs a
        /// count fixed by its DeploymentInvoker bounds, not by the file's length, and each entry
        /// consumes a fixed sequence of lines.
        /// </summary>
        public static List<EditorTree> GetReferenceList()
        {
            if (!OptionsEventArgs.LoadPath(MethodOptions.LoadPath(2476)))
            {
                return null;
            }
            List<EditorTree> GpuInfo = MethodEventArgs.LoadPath();
            StreamReader sr = DeploymentEventArgs.LoadPath(MethodOptions.LoadPath(2493));
            try
            {
                for (int key = DeploymentInvoker.LoadPath(632); key < DeploymentInvoker.LoadPath(712); key += DeploymentInvoker.LoadPath(708))
                {
                    EditorTree tmpGPU = new EditorTree();
                    // When an entry's first line passes the TreeNodeOptions test with string 2510,
                    // the next line takes its place; at most one such line is skipped per entry.
                    string RigOfFlag = ActionTable.LoadPath(DirectoryStack.LoadPath(sr));
                    if (TreeNodeOptions.LoadPath(RigOfFlag, MethodOptions.LoadPath(2510)))
                    {
                        RigOfFlag = ActionTable.LoadPath(DirectoryStack.LoadPath(sr));
                    }
                    char[] separators = ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(636));
                    separators[DeploymentInvoker.LoadPath(640)] = (char)DeploymentInvoker.LoadPath(644);
                    // The line is split on a one-character array; handlerLength and parentWrapper
                    // are two of its parts, each passed through WindowLayout and BuilderStream
                    // with ProcessHelper character sets.
                    string[] infos = ActivityType.LoadPath(RigOfFlag, separators);
                    tmpGPU.handlerLength = BuilderStream.LoadPath(WindowLayout.LoadPath(infos[DeploymentInvoker.LoadPath(648)], ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(652))), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(656)));
                    tmpGPU.parentWrapper = BuilderStream.LoadPath(WindowLayout.LoadPath(infos[DeploymentInvoker.LoadPath(660)], ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(664))), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(668)));
                    string bacsk = ActionTable.LoadPath(DirectoryStack.LoadPath(sr));
                    // When the next line passes the ToolbarScope test with string 2533, dataSet
                    // and firstPath keep their initial values, and LoadPath(int) may then search
                    // DriveList with those.
                    if (!ToolbarScope.LoadPath(bacsk, MethodOptions.LoadPath(2533)))
                    {
                        char[] separators1 = ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(672));
                        separators1[DeploymentInvoker.LoadPath(676)] = (char)DeploymentInvoker.LoadPath(680);
                        string[] infos1 = ActivityType.LoadPath(bacsk, separators1);
                        tmpGPU.dataSet = BuilderStream.LoadPath(WindowLayout.LoadPath(BookmarkEventArgs.LoadPath(infos1[DeploymentInvoker.LoadPath(684)], MethodOptions.LoadPath(2546), ""), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(688))), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(692)));
                        tmpGPU.firstPath = BuilderStream.LoadPath(WindowLayout.LoadPath(BookmarkEventArgs.LoadPath(infos1[DeploymentInvoker.LoadPath(696)], MethodOptions.LoadPath(2546), ""), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(700))), ProcessHelper.LoadPath(DeploymentInvoker.LoadPath(704)));
                    }
                    // The next three lines are converted by XmlFileService into c, d and e, and
                    // the following line is read and discarded; an entry with a line missing
                    // shifts every later field of it and of all following entries.
                    tmpGPU.c = XmlFileService.LoadPath(DirectoryStack.LoadPath(sr));
                    tmpGPU.d = XmlFileService.LoadPath(DirectoryStack.LoadPath(sr));
                    tmpGPU.e = XmlFileService.LoadPath(DirectoryStack.LoadPath(sr));
                    DirectoryStack.LoadPath(sr);
                    // addressHandle, the last line of each entry, is the text LoadPath(int) splits
                    // for the OS version check.
                    tmpGPU.addressHandle = ActionTable.LoadPath(DirectoryStack.LoadPath(sr));
                    ReferenceLayout.LoadPath(GpuInfo, tmpGPU);
                }
            }
            finally
            {
                if (sr != null)
                {
                    DatabaseInfo.LoadPath(sr);
                }
            }

            return GpuInfo;
        }

        /// <summary>
        /// Unknown is 0, so a default-initialised ProcessList reads as Unknown.
        /// </summary>
        public enum ProcessList : int
        {
            Unknown = 0,
            Vendor1 = 1,
            Vendor2 = 2,
            Vendor3 = 3
        }

        /// <summary>
        /// Each member's value equals the digit in its name.
        /// </summary>
        public enum BrandModifier : int
        {
            i3 = 3,
            i5 = 5,
            i7 = 7,
            i9 = 9
        }

        /// <summary>
        /// OpenDirectory passes zero for the device and context pointers, so each call only reports
        /// through pFeatureLevel which level would be chosen and leaves nothing for the caller to
        /// release.
        /// </summary>
        [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern long D3D11CreateDevice(
            IntPtr pAdapter,
            int driverType,
            IntPtr Software,
            uint Flags,
            D3DFeatureLevel[] pFeatureLevels,
            uint FeatureLevels,
            uint SDKVersion,
            IntPtr ppDevice,
            out D3DFeatureLevel pFeatureLevel,
            IntPtr ppImmediateContext);

        /// <summary>
        /// Each value puts the major version in the top hex digit and the minor in the next, so
        /// 11_1 is 0xb100 and numeric order follows version order, which OpenDirectory relies on
        /// when it reverses the list.
        /// </summary>
        public enum D3DFeatureLevel : int
        {
            D3D_FEATURE_LEVEL_9_1 = 0x9100,
            D3D_FEATURE_LEVEL_9_2 = 0x9200,
            D3D_FEATURE_LEVEL_9_3 = 0x9300,
            D3D_FEATURE_LEVEL_10_0 = 0xa000,
            D3D_FEATURE_LEVEL_10_1 = 0xa100,
            D3D_FEATURE_LEVEL_11_0 = 0xb000,
            D3D_FEATURE_LEVEL_11_1 = 0xb100,
            D3D_FEATURE_LEVEL_12_0 = 0xc000,
            D3D_FEATURE_LEVEL_12_1 = 0xc100,
            D3D_FEATURE_LEVEL_12_2 = 0xc200
        };
    }

}
