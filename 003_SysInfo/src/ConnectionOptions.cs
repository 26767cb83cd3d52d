/*
 * Collects hardware and software details from the local Windows machine through WMI, the registry,
 * native calls and local files, and turns them into text reports. The report method reads CPU and
 * GPU names, cleans them with InsertPage(string) and PrintProject, and looks them up in two device
 * lists that ac and af parse from deflate-compressed data. When a requirement list is present, the
 * report method also appends percentage scores and pass or fail marks for CPU, GPU, memory,
 * Direct3D feature level and OS. The parameterless ListTextFile lists .NET Framework versions and
 * runtimes, and InsertPage() hashes CPU, GPU and baseboard text with MD5. Most report text and all
 * numeric limits come from MethodManager and ControlSerializer lookups, so those tables decide the
 * output layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;

namespace SysInfo
{
    /// <summary>
    /// Holds only static methods and nested enums, so no state is kept between calls; shared data
    /// comes from static fields of other classes, such as LineEditor.activeContainer and
    /// DialogSerializer.activeContainer.
    /// </summary>
    public class ConnectionOptions
    {
        /// <summary>
        /// Builds the report for the requirement row picked by requirementIndex, which indexes the
        /// requirement list through LineTable.ListTextFile. The appended pieces are joined in a
        /// fixed order, with the MethodManager separator at offset 152 after most of them, so
        /// moving an append changes the layout of the report.
        /// </summary>
        public static string ListTextFile(int requirementIndex)
        {
            // All three strings are assigned on every branch below before they are used.
            string cpuName;
            string gpuName;
            string gpuMemory;

            // Live WMI detection runs when the path from MethodManager offset 1 fails the
            // GroupContext check, or when requirementIndex equals the constant at offset 0;
            // otherwise that same path is opened and read as text.
            if (!GroupContext.ListTextFile(MethodManager.ListTextFile(1)) || requirementIndex == ControlSerializer.ListTextFile(0))
            {
                try
                {
                    // GetCpuInfo overwrites its keys for each processor object, so with several
                    // processors the last one's Name is used; any exception puts the fixed
                    // fallback string in its place.
                    cpuName = ActionStack.ListTextFile(GetCpuInfo(), "Name");
                }
                catch
                {
                    cpuName = MethodManager.ListTextFile(27);
                }

                try
                {
                    // The keys read here, Name and the MethodManager keys at offsets 50 and 81,
                    // are the same ones GetGPUInfo writes into each adapter dictionary.
                    Dictionary<string, string> gpuInfo = ReferenceDesigner.InvokeStub(ResourceTree.InvokeStub());
                    gpuName = ActionStack.ListTextFile(gpuInfo, "Name");
                    // Picks which memory figure is shown: key 50 holds the native dedicated-memory
                    // value, which GetGPUInfo masks only when this same check is false, and key 81
                    // holds the raw WMI property.
                    if (ConditionDictionary.ListTextFile())
                    {
                        gpuMemory = FormatMemorySize(ActivityHelper.ListTextFile(ActionStack.ListTextFile(gpuInfo, MethodManager.ListTextFile(50))));
                    }
                    else
                    {
                        gpuMemory = FormatMemorySize(ActivityHelper.ListTextFile(ActionStack.ListTextFile(gpuInfo, MethodManager.ListTextFile(81))));
                    }
                }
                catch
                {
                    // An exception from the GPU lookup, the key reads, the number parse or
                    // FormatMemorySize replaces both values, so a partial result is never shown.
                    // The string at offset 125 is also the fail mark used later in the report.
                    gpuName = MethodManager.ListTextFile(102);
                    gpuMemory = MethodManager.ListTextFile(125);
                }
            }
            else
            {
                // File layout read here: the first line is the CPU name and the second is the GPU
                // name, optionally followed by the memory text between two delimiter characters.
                // This branch has no catch, so a failing read or substring leaves the method.
                using (StreamReader reader = DeploymentConverter.ListTextFile(MethodManager.ListTextFile(1)))
                {
                    cpuName = XmlFileSet.ListTextFile(reader);
                    string gpuLine = XmlFileSet.ListTextFile(reader);
                    int start = ContextSet.ListTextFile(gpuLine, (char)ControlSerializer.ListTextFile(4));
                    // A start position equal to the constant at offset 8 means no first delimiter
                    // was found, so the whole line becomes the GPU name and the memory gets the
                    // fallback string.
                    if (start == ControlSerializer.ListTextFile(8))
                    {
                        gpuName = gpuLine;
                        gpuMemory = MethodManager.ListTextFile(125);
                    }
                    else
                    {
                        // The name is the part of the line before the first delimiter, passed
                        // through ConnectionInvoker with an empty char array.
                        gpuName = ConnectionInvoker.ListTextFile(PathConverter.ListTextFile(gpuLine, ControlSerializer.ListTextFile(12), start), new char[0]);
                        int end = ContextSet.ListTextFile(gpuLine, (char)ControlSerializer.ListTextFile(20));
                        // The memory text starts a fixed offset after the first delimiter and
                        // stops a fixed offset before the second, so its length is the distance
                        // between the two delimiters minus the constant at offset 28.
                        gpuMemory = PathConverter.ListTextFile(gpuLine, start + ControlSerializer.ListTextFile(24), end - start - ControlSerializer.ListTextFile(28));
                    }
                }
            }

            // The feature level and DirectX version are read on both branches, because the report
            // uses them whether the names came from WMI or from the file.
            string featureLevel = GetFeatureLevel();
            string directXVersion = GetDirectXVersion();
            long memory;
            // The bool result is not checked. The value arrives in kilobytes and is scaled once
            // here for scoring and once more below for display.
            GetPhysicallyInstalledSystemMemory(out memory);
            memory /= ControlSerializer.ListTextFile(32);

            // Starts from the shared static list; an index at or above the constant at offset 36
            // reloads the list from ae(), which returns null when its file check fails, and every
            // requirement step below is then skipped.
            List<BookmarkFactory> requirements = LineEditor.activeContainer;
            if (requirementIndex >= ControlSerializer.ListTextFile(36))
            {
                requirements = ae();
            }

            // Each call to ac and af inflates and parses its whole table again, so this method
            // builds both lists fresh each time it runs.
            List<ToolbarLayout> cpuList = ac();
            List<ToolbarLayout> gpuList = af();
            // The CPU and GPU names are cleaned by different methods before lookup, because the
            // two tables store names in different forms.
            string cpuModel = InsertPage(cpuName);
            string gpuModel = PrintProject(gpuName);
            ToolbarLayout cpu = ListTextFile(cpuList, cpuModel);
            ToolbarLayout gpu = InsertPage(gpuList, gpuModel);
            // These starting constants remain the scores whenever the matching below does not
            // overwrite them.
            int cpuScore = ControlSerializer.ListTextFile(40);
            int gpuScore = ControlSerializer.ListTextFile(44);
            int memoryScore = ControlSerializer.ListTextFile(48);

            if (requirements != null)
            {
                // The string at offset 128 decides which of the row's two CPU fields is the
                // requirement. InsertPage(string) also cuts at this same string, which is why the
                // cleaned model can still be tested for it.
                string requiredCpuName = BookmarkQueue.ListTextFile(cpuModel, MethodManager.ListTextFile(128)) ? LineTable.ListTextFile(requirements, requirementIndex).activeContainer : LineTable.ListTextFile(requirements, requirementIndex).propStoreSet;
                ToolbarLayout requiredCpu = ListTextFile(cpuList, requiredCpuName);
                // Unlike the CPU case, the GPU field is chosen from the raw name and not from
                // gpuModel, because PrintProject removes the string at offset 139 that this test
                // looks for.
                string requiredGpuName = BookmarkQueue.ListTextFile(EditorStream.ListTextFile(gpuName), MethodManager.ListTextFile(139)) ? LineTable.ListTextFile(requirements, requirementIndex).currentSyncObject : LineTable.ListTextFile(requirements, requirementIndex).queryEnabled;
                ToolbarLayout requiredGpu = InsertPage(gpuList, requiredGpuName);
                if (cpu != null && requiredCpu != null)
                {
                    // Scores are overwritten only when the installed and the required part were
                    // both found in the list; otherwise they keep the starting constants above.
                    cpuScore = GetPercentage(cpu.b, requiredCpu.b);
                }
                if (gpu != null && requiredGpu != null)
                {
                    gpuScore = GetPercentage(gpu.b, requiredGpu.b);
                }
                // The memory score uses the value after the first scaling, cast to int, and is
                // computed whenever a requirement list exists, even when no device matched. A zero
                // requirement value makes GetPercentage throw, and this step has no catch.
                memoryScore = GetPercentage((int)memory, LineTable.ListTextFile(requirements, requirementIndex).d);
            }

            string report = "";
            // The CPU line is always written. Its score follows only when requirements exist, so a
            // report without requirements has fewer lines.
            report = QueueList.ListTextFile(report, cpuName, MethodManager.ListTextFile(152));
            if (requirements != null)
            {
                report = QueueList.ListTextFile(report, NetworkFactory.ListTextFile(ref cpuScore), MethodManager.ListTextFile(152));
            }

            // The GPU name and memory are joined in a single call with the two MethodManager
            // strings at offsets 157 and 162 around the memory text.
            report = ActionCollection.ListTextFile(new string[] { report, gpuName, MethodManager.ListTextFile(157), gpuMemory, MethodManager.ListTextFile(162) });
            if (requirements != null)
            {
                report = QueueList.ListTextFile(report, NetworkFactory.ListTextFile(ref gpuScore), MethodManager.ListTextFile(152));
            }

            // The display amount is divided once more, so the printed memory and the value used
            // for the score are on different scales.
            long memoryAmount = memory / ControlSerializer.ListTextFile(76);
            report = QueueList.ListTextFile(report, ConditionAttribute.ListTextFile(ref memoryAmount), MethodManager.ListTextFile(169));
            if (requirements != null)
            {
                report = QueueList.ListTextFile(report, NetworkFactory.ListTextFile(ref memoryScore), MethodManager.ListTextFile(152));
            }

            report = QueueList.ListTextFile(report, featureLevel, MethodManager.ListTextFile(152));
            if (requirements != null)
            {
                float requiredLevel = LineTable.ListTextFile(requirements, requirementIndex).e;
                // The current level is parsed as a float from a fixed slice of the feature-level
                // text, which must hold a number at that position for the comparison to work.
                float currentLevel = BuilderDesigner.ListTextFile(ReferenceTree.ListTextFile(IconDictionary.ListTextFile(featureLevel), ControlSerializer.ListTextFile(80), ControlSerializer.ListTextFile(84)), PartitionAttribute.ListTextFile(DomainType.ListTextFile()));
                // The mark from offset 125 is appended when the required level is higher and the
                // one from offset 180 otherwise; the OS check below uses the same pair of marks.
                if (requiredLevel > currentLevel)
                {
                    report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(125));
                }
                else
                {
                    report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(180));
                }
                report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(152));
            }

            string osName = "";
            // Every object returned by the query adds its property with no separator, so several
            // results run together into one string.
            ManagementObjectCollection moc = new ManagementObjectSearcher(MethodManager.ListTextFile(183)).Get();
            foreach (ManagementObject moReturn in moc)
            {
                osName = AssemblyContext.ListTextFile(osName, GetPropertyValue(moReturn, MethodManager.ListTextFile(266)));
            }

            osName = Client.ListTextFile(EditorStream.ListTextFile(osName), MethodManager.ListTextFile(281), "");
            // The tests run in order and the first match wins; five different tests all map to the
            // same string at offset 380. A name that passes the outer test but none of the inner
            // tests keeps its value.
            if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(302)))
            {
                if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(315)))
                {
                    osName = MethodManager.ListTextFile(324);
                }
                else if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(343)))
                {
                    osName = MethodManager.ListTextFile(352);
                }
                else if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(371)))
                {
                    osName = MethodManager.ListTextFile(380);
                }
                else if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(401)))
                {
                    osName = MethodManager.ListTextFile(380);
                }
                else if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(410)))
                {
                    osName = MethodManager.ListTextFile(380);
                }
                else if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(419)))
                {
                    osName = MethodManager.ListTextFile(380);
                }
                else if (BookmarkQueue.ListTextFile(osName, MethodManager.ListTextFile(428)))
                {
                    osName = MethodManager.ListTextFile(380);
                }
            }

            // This replacement runs after the mapping, so it also applies to the mapped names.
            osName = Client.ListTextFile(osName, MethodManager.ListTextFile(437), MethodManager.ListTextFile(452));
            report = QueueList.ListTextFile(report, osName, MethodManager.ListTextFile(152));
            if (requirements != null)
            {
                try
                {
                    // Both OS strings are split into parts and compared by fixed positions. A
                    // requirement or OS name with too few parts throws, and the catch below then
                    // writes the fail mark.
                    string[] requiredOs = ActionConverter.ListTextFile(LineTable.ListTextFile(requirements, requirementIndex).pathInitialized, new char[] { (char)ControlSerializer.ListTextFile(96) });
                    string[] currentOs = ActionConverter.ListTextFile(osName, new char[] { (char)ControlSerializer.ListTextFile(108) });
                    bool requiredFlag = PartitionService.ListTextFile(requiredOs[ControlSerializer.ListTextFile(112)], MethodManager.ListTextFile(467));
                    bool systemFlag = QueueContext.ListTextFile();
                    float requiredVersion = BuilderDesigner.ListTextFile(requiredOs[ControlSerializer.ListTextFile(116)], PartitionAttribute.ListTextFile(DomainType.ListTextFile()));
                    // The check passes when the current version is at least the required one and
                    // either systemFlag is true or both flags are false. For example, requiredFlag
                    // true and systemFlag false fails even when the version passes.
                    if (BuilderDesigner.ListTextFile(currentOs[ControlSerializer.ListTextFile(120)], PartitionAttribute.ListTextFile(DomainType.ListTextFile())) >= requiredVersion && (requiredFlag == systemFlag || systemFlag))
                    {
                        report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(180));
                    }
                    else
                    {
                        report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(125));
                    }
                    report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(152));
                }
                catch
                {
                    // A parse or index failure in the OS comparison counts as a fail; it does not
                    // leave the method.
                    report = AssemblyContext.ListTextFile(report, MethodManager.ListTextFile(125));
                }
            }

            // The DirectX line is always written. The matched table entries are shown only when a
            // CPU or GPU match was found, so these lines may be missing.
            report = ConditionResolver.ListTextFile(report, MethodManager.ListTextFile(474), directXVersion, MethodManager.ListTextFile(152));
            if (cpu != null)
            {
                report = ConditionResolver.ListTextFile(report, MethodManager.ListTextFile(503), cpu.propStoreSet, MethodManager.ListTextFile(152));
                report = ConditionResolver.ListTextFile(report, MethodManager.ListTextFile(526), NetworkFactory.ListTextFile(ref cpu.b), MethodManager.ListTextFile(152));
            }
            if (gpu != null)
            {
                report = ConditionResolver.ListTextFile(report, MethodManager.ListTextFile(559), gpu.propStoreSet, MethodManager.ListTextFile(152));
                report = ConditionResolver.ListTextFile(report, MethodManager.ListTextFile(582), NetworkFactory.ListTextFile(ref gpu.b), MethodManager.ListTextFile(152));
            }

            return report;
        }

        /// <summary>
        /// Framework versions are listed first and runtimes second, each followed by the separator
        /// at offset 152; an empty pair of lists gives an empty string.
        /// </summary>
        public static string ListTextFile()
        {
            string versions = "";
            List<string> frameworkVersions = GetFrameworkVersions();
            List<string> runtimeVersions = GetFrameworkRuntimes();

            foreach (string version in frameworkVersions)
            {
                versions = QueueList.ListTextFile(versions, version, MethodManager.ListTextFile(152));
            }

            foreach (string version in runtimeVersions)
            {
                versions = QueueList.ListTextFile(versions, version, MethodManager.ListTextFile(152));
            }

            return versions;
        }

        /// <summary>
        /// Joins the CPU Name, the GPU Name and the property at offset 674 of every Win32_BaseBoard
        /// object, hashes the encoded text with MD5, and removes every "-" from the converted
        /// result. The identifier changes whenever any of these strings changes. This method has no
        /// catch, so WMI errors reach the caller.
        /// </summary>
        public static string InsertPage()
        {
            Dictionary<string, string> cpuInfo = ConnectionOptions.GetCpuInfo();
            Dictionary<string, string> gpuInfo = ReferenceDesigner.InvokeStub(ResourceTree.InvokeStub());
            string hardwareText = AssemblyContext.ListTextFile(ActionStack.ListTextFile(cpuInfo, "Name"), ActionStack.ListTextFile(gpuInfo, "Name"));
            ManagementObjectCollection moc = new ManagementObjectSearcher("select * from Win32_BaseBoard").Get();
            foreach (ManagementObject moReturn in moc)
            {
                hardwareText = AssemblyContext.ListTextFile(hardwareText, ConnectionOptions.GetPropertyValue(moReturn, MethodManager.ListTextFile(674)));
            }

            string hardwareId;
            // The MD5 instance comes from PaneStack and is disposed by the using block once the
            // hash has been converted.
            using (MD5 md5Hasher = PaneStack.ListTextFile())
            {
                hardwareId = Client.ListTextFile(DeploymentToken.ListTextFile(ClientInfo.ListTextFile(md5Hasher, SolutionType.ListTextFile(MenuItemContext.ListTextFile(), hardwareText))), "-", "");
            }
            return hardwareId;
        }

        // 获取GPU信息
        private static List<object> GetGPUInfo()
        {
            // Each adapter is stored as a Dictionary<string, string> inside a List<object>, which
            // is why GetMainVGA walks the list with dynamic and converts each item back.
            List<object> gpuList = new List<object>();

            ManagementObjectCollection moc = new ManagementObjectSearcher("select * from Win32_VideoController").Get();
            foreach (ManagementObject moReturn in moc)
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();

                string name = ConnectionOptions.GetPropertyValue(moReturn, "Name");
                string reportedMemory = ConnectionOptions.GetPropertyValue(moReturn, MethodManager.ListTextFile(81));
                // The adapter's WMI Name is passed to the native export, so an adapter whose Name
                // reads as empty is queried with an empty string.
                long size = GetVGADedicatedMemory(name);

                if (!ConditionDictionary.ListTextFile())
                {
                    // The uint mask is widened to long with zeros, so the AND clears the upper 32
                    // bits of size and keeps only the bits the mask sets in the lower half.
                    size &= (uint)ControlSerializer.ListTextFile(124);
                }

                dic["Name"] = name;
                dic[MethodManager.ListTextFile(81)] = reportedMemory;
                // The size is stored as decimal text, and the report method and GetMainVGA parse
                // it back when they read key 50.
                dic[MethodManager.ListTextFile(50)] = size.ToString();
                // Key 763, read from the WMI property at offset 776, is the value GetMainVGA tests
                // first when it picks an adapter.
                dic[MethodManager.ListTextFile(763)] = ConnectionOptions.GetPropertyValue(moReturn, MethodManager.ListTextFile(776));
                gpuList.Add(dic);
            }

            return gpuList;
        }

        // 获取CPU信息
        private static Dictionary<string, string> GetCpuInfo()
        {
            // The same keys are overwritten for each processor, so only the last processor's
            // values remain. With no WMI results the dictionary stays empty.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            ManagementObjectCollection moc = new ManagementObjectSearcher("select * from Win32_Processor").Get();
            foreach (ManagementObject moReturn in moc)
            {
                dic["Name"] = ConnectionOptions.GetPropertyValue(moReturn, "Name");
                dic[MethodManager.ListTextFile(864)] = ConnectionOptions.GetPropertyValue(moReturn, MethodManager.ListTextFile(875));
            }

            return dic;
        }

        /// <summary>
        /// Picks one adapter dictionary. With more entries than the constant at offset 188, it
        /// takes the largest key-50 size among adapters whose key 763 fails the PartitionService
        /// test against the string at offset 970. Otherwise it takes the item at a fixed position.
        /// </summary>
        private static Dictionary<string, string> GetMainVGA(List<object> vgaList)
        {
            // The search starts from the static DialogSerializer.activeContainer, so the fallback
            // pass below runs only when that field is null and no adapter beat the starting size.
            Dictionary<string, string> mainVga = DialogSerializer.activeContainer;

            if (ComponentScope.ListTextFile(vgaList) > ControlSerializer.ListTextFile(188))
            {
                long maxSize = ControlSerializer.ListTextFile(192);
                // An item that is not a Dictionary<string, string> makes the dynamic conversion
                // throw a RuntimeBinderException.
                foreach (dynamic vga in vgaList)
                {
                    Dictionary<string, string> info = vga;
                    if (!PartitionService.ListTextFile(ActionStack.ListTextFile(info, MethodManager.ListTextFile(763)), MethodManager.ListTextFile(970)))
                    {
                        long size = ActivityHelper.ListTextFile(ActionStack.ListTextFile(info, MethodManager.ListTextFile(50)));
                        // The comparison is strictly greater, so on equal sizes the earlier
                        // adapter is kept.
                        if (size > maxSize)
                        {
                            mainVga = info;
                            maxSize = size;
                        }
                    }
                }

                maxSize = ControlSerializer.ListTextFile(200);
                if (mainVga == null)
                {
                    foreach (dynamic vga in vgaList)
                    {
                        Dictionary<string, string> info = vga;
                        // The fallback pass drops the key-763 filter and parses key 50 with
                        // DialogInfo into a uint, unlike the long parse in the first pass.
                        uint size = DialogInfo.ListTextFile(ActionStack.ListTextFile(info, MethodManager.ListTextFile(50)));
                        if (size > maxSize)
                        {
                            mainVga = info;
                            maxSize = size;
                        }
                    }
                }
            }
            else
            {
                dynamic firstVga = OptionsHelper.ListTextFile(vgaList, ControlSerializer.ListTextFile(212));
                mainVga = firstVga;
            }

            return mainVga;
        }

        /// <summary>
        /// Returns an empty string when the path built from a special folder and the string at
        /// offset 987 fails the GroupContext check. The report method slices this text and parses
        /// it as a number, so an empty result there is not handled.
        /// </summary>
        private static string GetFeatureLevel()
        {
            if (!GroupContext.ListTextFile(QueueSerializer.ListTextFile(ToolbarCollection.ListTextFile((Environment.SpecialFolder)ControlSerializer.ListTextFile(216)), MethodManager.ListTextFile(987))))
            {
                return "";
            }

            // The level list is built from the enum's values and reversed before use.
            // D3D11CreateDevice tries the levels in array order and reports the first one it can
            // create, so the order of the array decides the result.
            D3DFeatureLevel[] levels = MemoryEditor.ListTextFile(NetworkOptions.ListTextFile(typeof(D3DFeatureLevel)));
            levels = levels.Reverse().ToArray<D3DFeatureLevel>();
            D3DFeatureLevel level;

            // The first call uses the full array. Only when its return code equals the constant at
            // offset 232 does the loop retry with ever shorter tails of the array, stopping at the
            // first call whose return code differs.
            if (D3D11CreateDevice(IntPtr.Zero, ControlSerializer.ListTextFile(220), IntPtr.Zero, (uint)ControlSerializer.ListTextFile(224), levels, (uint)levels.Length, (uint)ControlSerializer.ListTextFile(228), IntPtr.Zero, out level, IntPtr.Zero) == (uint)ControlSerializer.ListTextFile(232))
            {
                for (int i = ControlSerializer.ListTextFile(236); i < levels.Length; i += ControlSerializer.ListTextFile(256))
                {
                    // Each retry skips the first i entries, so level ends up holding whatever the
                    // last call reported.
                    D3DFeatureLevel[] remainingLevels = levels.Skip(i).ToArray<D3DFeatureLevel>();

                    if (D3D11CreateDevice(IntPtr.Zero, ControlSerializer.ListTextFile(240), IntPtr.Zero, (uint)ControlSerializer.ListTextFile(244), remainingLevels, (uint)remainingLevels.Length, (uint)ControlSerializer.ListTextFile(248), IntPtr.Zero, out level, IntPtr.Zero) != (uint)ControlSerializer.ListTextFile(252))
                    {
                        break;
                    }
                }
            }

            // Only six level values have their own text; any other value, including those of the
            // other enum members, falls through to the string at offset 1156.
            int levelValue = (int)level;
            if (levelValue == ControlSerializer.ListTextFile(264))
            {
                return MethodManager.ListTextFile(1131);
            }
            if (levelValue == ControlSerializer.ListTextFile(268))
            {
                return MethodManager.ListTextFile(1106);
            }
            if (levelValue == ControlSerializer.ListTextFile(272))
            {
                return MethodManager.ListTextFile(1081);
            }
            if (levelValue == ControlSerializer.ListTextFile(276))
            {
                return MethodManager.ListTextFile(1056);
            }
            if (levelValue == ControlSerializer.ListTextFile(280))
            {
                return MethodManager.ListTextFile(1031);
            }
            if (levelValue == ControlSerializer.ListTextFile(284))
            {
                return MethodManager.ListTextFile(1006);
            }
            // This default is also GetDirectXVersion's starting value, so both methods report the
            // same text when nothing is found.
            return MethodManager.ListTextFile(1156);
        }

        /// <summary>
        /// Counts i down from a start constant while it stays above a lower one and checks for a
        /// file whose name includes i under a special folder; the first hit decides the version, so
        /// the highest number present wins.
        /// </summary>
        private static string GetDirectXVersion()
        {
            string version = MethodManager.ListTextFile(1156);
            string systemPath = ToolbarCollection.ListTextFile((Environment.SpecialFolder)ControlSerializer.ListTextFile(288));

            for (int i = ControlSerializer.ListTextFile(292); i > ControlSerializer.ListTextFile(300); i -= ControlSerializer.ListTextFile(296))
            {
                if (GroupContext.ListTextFile(QueueSerializer.ListTextFile(systemPath, QueueList.ListTextFile(MethodManager.ListTextFile(1175), NetworkFactory.ListTextFile(ref i), MethodManager.ListTextFile(1182)))))
                {
                    // The version text is the MethodManager prefix at offset 1191 followed by the
                    // same i that was found in the file name.
                    version = AssemblyContext.ListTextFile(MethodManager.ListTextFile(1191), NetworkFactory.ListTextFile(ref i));
                    break;
                }
            }

            return version;
        }

        /// <summary>
        /// Every exception is swallowed and gives an empty string, so callers cannot tell a missing
        /// property from an empty one.
        /// </summary>
        private static string GetPropertyValue(ManagementObject managementObject, string propertyName)
        {
            string result = "";

            try
            {
                result = FunctionInvoker.ListTextFile(ComponentHelper.ListTextFile(managementObject, propertyName));
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Inflates raw deflate data into a new byte array. The result is read after the
        /// DeflateStream's using block ends, once CopyTo has drained it. Data that is not valid
        /// deflate makes DeflateStream throw, and the exception is not caught here.
        /// </summary>
        public static byte[] ListTextFile(byte[] data)
        {
            byte[] output;
            using (MemoryStream inputStream = PathEventArgs.ListTextFile(data))
            using (MemoryStream outputStream = DirectoryScope.ListTextFile())
            {
                using (DeflateStream zipStream = Command.ListTextFile(inputStream, CompressionMode.Decompress))
                {
                    zipStream.CopyTo(outputStream);
                }

                output = Directory.ListTextFile(outputStream);
            }

            return output;
        }

        /// <summary>
        /// Parses the CPU table. The ReadLine before the loop consumes the first line, so it never
        /// becomes an entry, and the loop then reads one record per line until SymbolEventArgs
        /// reports true for the reader.
        /// </summary>
        public static List<ToolbarLayout> ac()
        {
            byte[] outStream = ConnectionOptions.ListTextFile(MenuFactory.ListTextFile());
            List<ToolbarLayout> DeviceInfoList = ServerType.ListTextFile();
            using (MemoryStream inputStream = PathEventArgs.ListTextFile(outStream))
            using (StreamReader sr = FunctionCollection.ListTextFile(inputStream))
            {
                string line = sr.ReadLine();

                while (SymbolEventArgs.ListTextFile(sr) == false)
                {
                    // Every field index is a fixed constant, so a line with fewer fields throws
                    // and ends the whole parse.
                    string[] paramArray = ServerManager.ListTextFile(XmlFileSet.ListTextFile(sr), MethodManager.ListTextFile(1208));
                    ToolbarLayout deviceInfo = new ToolbarLayout();
                    // The name field goes through EditorStream here, and the lookups use this
                    // field when they compare against cleaned names.
                    deviceInfo.activeContainer = EditorStream.ListTextFile(paramArray[ControlSerializer.ListTextFile(308)]);
                    // Two MethodManager strings are removed before the numeric parse, and a value
                    // that still fails to parse throws out of the method.
                    string size = Client.ListTextFile(Client.ListTextFile(paramArray[ControlSerializer.ListTextFile(312)], MethodManager.ListTextFile(1273), ""), MethodManager.ListTextFile(1276), "");
                    deviceInfo.b = PartitionContext.ListTextFile(size);
                    deviceInfo.currentSyncObject = paramArray[ControlSerializer.ListTextFile(316)];
                    deviceInfo.propStoreSet = paramArray[ControlSerializer.ListTextFile(320)];
                    BitmapResolver.ListTextFile(DeviceInfoList, deviceInfo);
                }
            }

            return DeviceInfoList;
        }

        /// <summary>
        /// Same record layout as ac, but the data comes from ProcessTable and the field positions
        /// use their own constants, so a change in either table's format needs changes only in its
        /// own method.
        /// </summary>
        public static List<ToolbarLayout> af()
        {
            List<ToolbarLayout> DeviceInfoList = ServerType.ListTextFile();
            using (MemoryStream inputStream = PathEventArgs.ListTextFile(ConnectionOptions.ListTextFile(ProcessTable.ListTextFile())))
            using (StreamReader sr = FunctionCollection.ListTextFile(inputStream))
            {
                string line = sr.ReadLine();

                while (SymbolEventArgs.ListTextFile(sr) == false)
                {
                    string[] paramArray = ServerManager.ListTextFile(XmlFileSet.ListTextFile(sr), MethodManager.ListTextFile(1208));
                    ToolbarLayout deviceInfo = new ToolbarLayout();
                    deviceInfo.activeContainer = EditorStream.ListTextFile(paramArray[ControlSerializer.ListTextFile(324)]);
                    string size = Client.ListTextFile(Client.ListTextFile(paramArray[ControlSerializer.ListTextFile(328)], MethodManager.ListTextFile(1273), ""), MethodManager.ListTextFile(1276), "");
                    deviceInfo.b = PartitionContext.ListTextFile(size);
                    deviceInfo.currentSyncObject = paramArray[ControlSerializer.ListTextFile(332)];
                    deviceInfo.propStoreSet = paramArray[ControlSerializer.ListTextFile(336)];
                    BitmapResolver.ListTextFile(DeviceInfoList, deviceInfo);
                }
            }

            return DeviceInfoList;
        }

        /// <summary>
        /// Cleans a CPU name for lookup. It cuts at the string at offset 128, cuts again at the
        /// string at offset 1279 and at a character found by ConnectionSite, passes the result
        /// through IconDictionary, then removes four MethodManager strings. Each cut runs only when
        /// its marker was found, which is judged by comparing the index with a constant.
        /// </summary>
        public static string InsertPage(string name)
        {
            name = EditorStream.ListTextFile(name);

            int index = XmlFileScope.ListTextFile(name, MethodManager.ListTextFile(128));
            if (index != ControlSerializer.ListTextFile(340))
                name = ReferenceTree.ListTextFile(name, ControlSerializer.ListTextFile(344), index);

            index = XmlFileScope.ListTextFile(name, MethodManager.ListTextFile(1279));
            if (index != ControlSerializer.ListTextFile(348))
                name = ReferenceTree.ListTextFile(name, index, NetworkAttribute.ListTextFile(name) - index);

            index = ConnectionSite.ListTextFile(name, (char)ControlSerializer.ListTextFile(352));
            if (index != ControlSerializer.ListTextFile(356))
                name = ReferenceTree.ListTextFile(name, index, NetworkAttribute.ListTextFile(name) - index);

            name = IconDictionary.ListTextFile(name);

            name = Client.ListTextFile(Client.ListTextFile(Client.ListTextFile(name, MethodManager.ListTextFile(902), ""), MethodManager.ListTextFile(909), ""), MethodManager.ListTextFile(1288), "");
            name = Client.ListTextFile(name, MethodManager.ListTextFile(1297), "");

            return name;
        }

        public static ToolbarLayout ListTextFile(List<ToolbarLayout> cpuList, string cpuName)
        {
            // Stage one looks for an entry whose name passes the PartitionService test against the
            // cleaned name.
            ToolbarLayout mode = VectorDictionary.ListTextFile(cpuList, item => PartitionService.ListTextFile(item.activeContainer, cpuName));

            if (mode == null)
            {
                // Stage two runs only when stage one finds nothing and the cut character is
                // present. It shortens cpuName to the text before that character, and stage three
                // then works on the shortened name.
                int index = ConnectionSite.ListTextFile(cpuName, (char)ControlSerializer.ListTextFile(360));
                if (index != ControlSerializer.ListTextFile(364))
                {
                    cpuName = PathConverter.ListTextFile(cpuName, ControlSerializer.ListTextFile(368), index - ControlSerializer.ListTextFile(372));

                    // Stage two orders its candidates in ascending order of b, while stage three
                    // orders them in descending order, so the two stages pick from opposite ends.
                    ToolbarLayout[] sortArray = GroupDictionary.ListTextFile(cpuList, item => BookmarkQueue.ListTextFile(item.activeContainer, cpuName)).OrderBy(item => item.b).ToArray();
                    if (sortArray.Length != 0)
                    {
                        mode = sortArray[ControlSerializer.ListTextFile(376)];
                    }
                }
            }

            if (mode == null)
            {
                // A name with fewer parts than the positions indexed here matches nothing. Unlike
                // the GPU lookup, this method has no catch.
                string[] slices = ActionConverter.ListTextFile(cpuName, new char[] { (char)ControlSerializer.ListTextFile(388) });
                if (slices.Length <= Math.Max(ControlSerializer.ListTextFile(392), ControlSerializer.ListTextFile(396)))
                {
                    return mode;
                }
                string family = QueueList.ListTextFile(slices[ControlSerializer.ListTextFile(392)], MethodManager.ListTextFile(918), slices[ControlSerializer.ListTextFile(396)]);

                // The model words come from the text after the family's length, and only non-empty
                // parts longer than the constant at offset 716 are kept. When none remain, model
                // is an empty string and the filter below runs with it.
                string[] modeDisplays = ServerManager.ListTextFile(ReferenceTree.ListTextFile(cpuName, ControlSerializer.ListTextFile(400), NetworkAttribute.ListTextFile(family)), MethodManager.ListTextFile(1316)).Where(part => DatabaseAttribute.ListTextFile(part, string.Empty) && NetworkAttribute.ListTextFile(part) > ControlSerializer.ListTextFile(716)).ToArray<string>();
                string model = modeDisplays.Length != 0 ? modeDisplays[ControlSerializer.ListTextFile(404)] : "";

                ToolbarLayout[] sortArray = GroupDictionary.ListTextFile(cpuList, item => BookmarkQueue.ListTextFile(item.activeContainer, family) && BookmarkQueue.ListTextFile(item.activeContainer, model)).OrderByDescending(item => item.b).ToArray();
                if (sortArray.Length != 0)
                {
                    mode = sortArray[ControlSerializer.ListTextFile(408)];
                }
            }

            return mode;
        }

        /// <summary>
        /// GPU lookup with the same exact-then-partial-then-parts stages as the CPU lookup. Any
        /// exception, such as indexing past the split parts or an empty models array, returns the
        /// static DatabaseDesigner.activeContainer in place of a match.
        /// </summary>
        public static ToolbarLayout InsertPage(List<ToolbarLayout> gpuList, string gpuName)
        {
            try
            {
                ToolbarLayout mode = VectorDictionary.ListTextFile(gpuList, item => PartitionService.ListTextFile(item.activeContainer, gpuName));

                if (mode == null)
                {
                    ToolbarLayout[] sortArray = GroupDictionary.ListTextFile(gpuList, item => BookmarkQueue.ListTextFile(item.activeContainer, gpuName)).OrderBy(item => item.b).ToArray();

                    if (sortArray.Length != 0)
                    {
                        mode = sortArray[ControlSerializer.ListTextFile(412)];
                    }
                }

                if (mode == null)
                {
                    string[] slices = ActionConverter.ListTextFile(gpuName, new char[] { (char)ControlSerializer.ListTextFile(424) });
                    // The brand is always taken from the split, while the series is taken only
                    // when there are enough parts; otherwise it stays empty for the filter below.
                    string brand = slices[ControlSerializer.ListTextFile(428)];
                    string series = "";
                    if (slices.Length >= ControlSerializer.ListTextFile(432))
                    {
                        series = slices[ControlSerializer.ListTextFile(436)];
                    }

                    string modeInfo = ReferenceTree.ListTextFile(gpuName, ControlSerializer.ListTextFile(440), NetworkAttribute.ListTextFile(brand));
                    string[] models = ServerManager.ListTextFile(modeInfo, MethodManager.ListTextFile(1316)).Where(part => DatabaseAttribute.ListTextFile(part, string.Empty) && NetworkAttribute.ListTextFile(part) > ControlSerializer.ListTextFile(724)).ToArray<string>();
                    // models is indexed without a length check, so a name with no qualifying model
                    // word throws here and the catch returns the fallback.
                    ToolbarLayout[] sortArray = GroupDictionary.ListTextFile(gpuList, item => BookmarkQueue.ListTextFile(item.activeContainer, brand) && BookmarkQueue.ListTextFile(item.activeContainer, series) && BookmarkQueue.ListTextFile(item.activeContainer, models[ControlSerializer.ListTextFile(736)])).OrderBy(item => item.b).ToArray();
                    if (sortArray.Length != 0)
                    {
                        mode = sortArray[ControlSerializer.ListTextFile(444)];
                    }
                }

                return mode;
            }
            catch
            {
                return DatabaseDesigner.activeContainer;
            }
        }

        /// <summary>
        /// Cleans a GPU name for lookup in two rounds: each round removes some MethodManager
        /// strings and then applies StubList and ConnectionInvoker with empty char arrays. The
        /// strings at offsets 902 and 909 are removed here too, the same as for CPU names.
        /// </summary>
        public static string PrintProject(string name)
        {
            name = EditorStream.ListTextFile(name);

            name = ConnectionInvoker.ListTextFile(StubList.ListTextFile(Client.ListTextFile(Client.ListTextFile(Client.ListTextFile(Client.ListTextFile(name, MethodManager.ListTextFile(139), ""), MethodManager.ListTextFile(1323), ""), MethodManager.ListTextFile(909), ""), MethodManager.ListTextFile(902), ""), new char[0]), new char[0]);
            name = ConnectionInvoker.ListTextFile(StubList.ListTextFile(Client.ListTextFile(Client.ListTextFile(name, MethodManager.ListTextFile(1330), ""), MethodManager.ListTextFile(1343), ""), new char[0]), new char[0]);
            return name;
        }

        /// <summary>
        /// Picks a format by the number of decimal digits in size: one length keeps a leading
        /// slice, another keeps only the first digit, both with the unit string at offset 1360, and
        /// a third divides twice and adds the unit at offset 1367. Any other digit count returns an
        /// empty string.
        /// </summary>
        private static string FormatMemorySize(long size)
        {
            string result = "";
            string text = ConditionAttribute.ListTextFile(ref size);

            if (NetworkAttribute.ListTextFile(text) == ControlSerializer.ListTextFile(464))
            {
                result = AssemblyContext.ListTextFile(PathConverter.ListTextFile(text, ControlSerializer.ListTextFile(468), ControlSerializer.ListTextFile(472)), MethodManager.ListTextFile(1360));
                return result;
            }

            if (NetworkAttribute.ListTextFile(text) == ControlSerializer.ListTextFile(476))
            {
                char firstDigit = TemplateList.ListTextFile(text, ControlSerializer.ListTextFile(480));
                result = AssemblyContext.ListTextFile(ContextTable.ListTextFile(ref firstDigit), MethodManager.ListTextFile(1360));
                return result;
            }

            if (NetworkAttribute.ListTextFile(text) == ControlSerializer.ListTextFile(484))
            {
                // Both divisions are integer divisions, so the result is truncated toward zero
                // after each step.
                long scaled = size / ControlSerializer.ListTextFile(488) / ControlSerializer.ListTextFile(492);
                result = AssemblyContext.ListTextFile(ConditionAttribute.ListTextFile(ref scaled), MethodManager.ListTextFile(1367));
                return result;
            }

            return result;
        }

        /// <summary>
        /// Collects version strings in two parts. First it reads a value from each subkey of one
        /// HKLM key and keeps the paths that pass either of two string tests. Then it maps the
        /// release number from a second key to one version string. A missing first key returns the
        /// static ToolboxManager.activeContainer and skips the release block.
        /// </summary>
        private static List<string> GetFrameworkVersions()
        {
            string regItemPath = MethodManager.ListTextFile(1374);
            List<string> filePath = MemoryList.ListTextFile();

            using (RegistryKey regItem = FormAttribute.ListTextFile(Microsoft.Win32.Registry.LocalMachine, regItemPath))
            {
                if (regItem == null)
                {
                    return ToolboxManager.activeContainer;
                }

                string[] subKeyNames = MenuDesigner.ListTextFile(regItem);
                for (int item = ControlSerializer.ListTextFile(496); item < subKeyNames.Length; item += ControlSerializer.ListTextFile(500))
                {
                    string subKeyName = subKeyNames[item];
                    using (RegistryKey subKey = FormAttribute.ListTextFile(Microsoft.Win32.Registry.LocalMachine, QueueList.ListTextFile(regItemPath, MethodManager.ListTextFile(1445), subKeyName)))
                    {
                        string itemPath;

                        // A subkey without the value uses the static QueueManager.activeContainer,
                        // which then goes through the same Menu check as a real value.
                        if (SolutionInvoker.ListTextFile(subKey, MethodManager.ListTextFile(1448)) != null)
                            itemPath = FunctionInvoker.ListTextFile(SolutionInvoker.ListTextFile(subKey, MethodManager.ListTextFile(1448)));
                        else
                            itemPath = QueueManager.activeContainer;

                        // Entries for which Menu.ListTextFile reports true are skipped before
                        // either test.
                        if (Menu.ListTextFile(itemPath))
                            continue;

                        if (PluginAttribute.ListTextFile(itemPath, MethodManager.ListTextFile(1471)))
                        {
                            ConfigTree.ListTextFile(filePath, itemPath);
                        }
                        else if (VectorInvoker.ListTextFile(itemPath, MethodManager.ListTextFile(1554)))
                        {
                            ConfigTree.ListTextFile(filePath, itemPath);
                        }
                    }
                }
            }

            string itemPath_ = MethodManager.ListTextFile(1603);
            using (RegistryKey baseKey = FormAttribute.ListTextFile(Microsoft.Win32.Registry.LocalMachine, itemPath_))
            {
                // A missing key reads as release 0.
                int release = baseKey == null ? 0 : MenuItemOptions.ListTextFile(SolutionInvoker.ListTextFile(baseKey, MethodManager.ListTextFile(1704)));
                string version;

                // Each release number, or pair or group of numbers, maps to one string. The final
                // else uses the same string as the group of four, so an unlisted release reports
                // that version.
                if (release == ControlSerializer.ListTextFile(516))
                {
                    version = MethodManager.ListTextFile(1719);
                }
                else if (release == ControlSerializer.ListTextFile(520) || release == ControlSerializer.ListTextFile(524))
                {
                    version = MethodManager.ListTextFile(1776);
                }
                else if (release == ControlSerializer.ListTextFile(528))
                {
                    version = MethodManager.ListTextFile(1837);
                }
                else if (release == ControlSerializer.ListTextFile(532) || release == ControlSerializer.ListTextFile(540))
                {
                    version = MethodManager.ListTextFile(1898);
                }
                else if (release == ControlSerializer.ListTextFile(544) || release == ControlSerializer.ListTextFile(548))
                {
                    version = MethodManager.ListTextFile(1955);
                }
                else if (release == ControlSerializer.ListTextFile(552) || release == ControlSerializer.ListTextFile(556))
                {
                    version = MethodManager.ListTextFile(2016);
                }
                else if (release == ControlSerializer.ListTextFile(560) || release == ControlSerializer.ListTextFile(572))
                {
                    version = MethodManager.ListTextFile(2077);
                }
                else if (release == ControlSerializer.ListTextFile(576) || release == ControlSerializer.ListTextFile(580))
                {
                    version = MethodManager.ListTextFile(2134);
                }
                else if (release == ControlSerializer.ListTextFile(584) || release == ControlSerializer.ListTextFile(588))
                {
                    version = MethodManager.ListTextFile(2195);
                }
                else if (release == ControlSerializer.ListTextFile(596) || release == ControlSerializer.ListTextFile(600) || release == ControlSerializer.ListTextFile(604) || release == ControlSerializer.ListTextFile(608))
                {
                    version = MethodManager.ListTextFile(2256);
                }
                else if (release == ControlSerializer.ListTextFile(612) || release == ControlSerializer.ListTextFile(616))
                {
                    version = MethodManager.ListTextFile(2313);
                }
                else
                {
                    version = MethodManager.ListTextFile(2256);
                }

                // Exactly one version string is added by this block on every run, including when
                // the key is missing and the release reads as 0.
                ConfigTree.ListTextFile(filePath, version);
            }

            // FunctionDictionary processes the whole list after both parts, so it covers the
            // registry entries and the release version together.
            FunctionDictionary.ListTextFile(filePath);

            return filePath;
        }

        /// <summary>
        /// Same subkey walk as GetFrameworkVersions, but it uses a different key and value name,
        /// applies only the first string test, and has no release block.
        /// </summary>
        private static List<string> GetFrameworkRuntimes()
        {
            string regItemPath = MethodManager.ListTextFile(2374);
            List<string> filePath = MemoryList.ListTextFile();

            using (RegistryKey regItem = FormAttribute.ListTextFile(Microsoft.Win32.Registry.LocalMachine, regItemPath))
            {
                if (regItem == null)
                {
                    return ToolboxManager.activeContainer;
                }

                string[] subKeyNames = MenuDesigner.ListTextFile(regItem);

                for (int item = ControlSerializer.ListTextFile(620); item < subKeyNames.Length; item += ControlSerializer.ListTextFile(624))
                {
                    string subKeyName = subKeyNames[item];
                    using (RegistryKey subKey = FormAttribute.ListTextFile(Microsoft.Win32.Registry.LocalMachine, QueueList.ListTextFile(regItemPath, MethodManager.ListTextFile(1445), subKeyName)))
                    {
                        string itemPath;
                        if (SolutionInvoker.ListTextFile(subKey, MethodManager.ListTextFile(2453)) != null)
                        {
                            itemPath = FunctionInvoker.ListTextFile(SolutionInvoker.ListTextFile(subKey, MethodManager.ListTextFile(2453)));
                        }
                        else
                        {
                            itemPath = QueueManager.activeContainer;
                        }

                        if (Menu.ListTextFile(itemPath))
                            continue;

                        if (PluginAttribute.ListTextFile(itemPath, MethodManager.ListTextFile(1471)))
                        {
                            ConfigTree.ListTextFile(filePath, itemPath);
                        }
                    }
                }
            }

            FunctionDictionary.ListTextFile(filePath);

            return filePath;
        }

        /// <summary>
        /// Multiplies before dividing so the fraction is kept, since with integer division 3 / 4 is
        /// 0 while 3 * m / 4 keeps the scaled part. A zero total throws DivideByZeroException, and
        /// a product above int.MaxValue wraps in the default unchecked context.
        /// </summary>
        private static int GetPercentage(int value, int total)
        {
            return value * ControlSerializer.ListTextFile(628) / total;
        }

        /// <summary>
        /// Reads requirement rows from a file; the path checked with GroupContext and the path
        /// opened come from different MethodManager offsets. The number of rows is set by the loop
        /// constants and not by the file's length, so the file must hold at least that many
        /// records.
        /// </summary>
        public static List<BookmarkFactory> ae()
        {
            if (!GroupContext.ListTextFile(MethodManager.ListTextFile(2476)))
            {
                return null;
            }

            List<BookmarkFactory> drvList = FormProvider.ListTextFile();
            using (StreamReader sr = DeploymentConverter.ListTextFile(MethodManager.ListTextFile(2493)))
            {
                for (int i = ControlSerializer.ListTextFile(632); i < ControlSerializer.ListTextFile(712); i += ControlSerializer.ListTextFile(708))
                {
                    BookmarkFactory tempDrv = new BookmarkFactory();

                    string line;
                    line = EditorStream.ListTextFile(XmlFileSet.ListTextFile(sr));
                    // A line that passes the VectorInvoker test against the string at offset 2510
                    // is skipped, and the next line is used in its place.
                    if (VectorInvoker.ListTextFile(line, MethodManager.ListTextFile(2510)))
                    {
                        line = EditorStream.ListTextFile(XmlFileSet.ListTextFile(sr));
                    }

                    string[] alignment = ActionConverter.ListTextFile(line, new char[] { (char)ControlSerializer.ListTextFile(644) });

                    // The first two split parts become the two CPU requirement names that the
                    // report method chooses between.
                    tempDrv.activeContainer = StubList.ListTextFile(ConnectionInvoker.ListTextFile(alignment[ControlSerializer.ListTextFile(648)], new char[0]), new char[0]);
                    tempDrv.propStoreSet = StubList.ListTextFile(ConnectionInvoker.ListTextFile(alignment[ControlSerializer.ListTextFile(660)], new char[0]), new char[0]);

                    string line_ex = EditorStream.ListTextFile(XmlFileSet.ListTextFile(sr));
                    // A second line that passes the test against the string at offset 2533 is not
                    // split, so the two GPU requirement names keep the values they had when the
                    // object was created.
                    if (!BookmarkQueue.ListTextFile(line_ex, MethodManager.ListTextFile(2533)))
                    {
                        alignment = ActionConverter.ListTextFile(line_ex, new char[] { (char)ControlSerializer.ListTextFile(680) });
                        tempDrv.currentSyncObject = StubList.ListTextFile(ConnectionInvoker.ListTextFile(RegistryInvoker.ListTextFile(alignment[ControlSerializer.ListTextFile(684)], MethodManager.ListTextFile(2546), ""), new char[0]), new char[0]);
                        tempDrv.queryEnabled = StubList.ListTextFile(ConnectionInvoker.ListTextFile(RegistryInvoker.ListTextFile(alignment[ControlSerializer.ListTextFile(696)], MethodManager.ListTextFile(2546), ""), new char[0]), new char[0]);
                    }

                    // Three numeric lines follow in a fixed order; one more line is read and
                    // discarded before the OS requirement line, so every record spans a fixed
                    // number of lines.
                    tempDrv.c = PartitionContext.ListTextFile(XmlFileSet.ListTextFile(sr));
                    tempDrv.d = PartitionContext.ListTextFile(XmlFileSet.ListTextFile(sr));
                    tempDrv.e = PartitionContext.ListTextFile(XmlFileSet.ListTextFile(sr));
                    line = XmlFileSet.ListTextFile(sr);
                    // The OS requirement is stored after EditorStream, and the report method later
                    // splits it by a character and reads fixed positions from it.
                    tempDrv.pathInitialized = EditorStream.ListTextFile(XmlFileSet.ListTextFile(sr));

                    ConfigResolver.ListTextFile(drvList, tempDrv);
                }
            }

            return drvList;
        }

        public enum ActivatorInvoker
        {
            activeContainer,
            propStoreSet,
            currentSyncObject,
            queryEnabled
        }

        /// <summary>
        /// Each value equals the digit in its name.
        /// </summary>
        public enum BrandModifier
        {
            i3 = 3,
            i5 = 5,
            i7 = 7,
            i9 = 9,
        }
        /// <summary>
        /// Each value puts the major version in its upper hex digits and the minor version in the
        /// next digit, for example 0xb100 for 11_1. The enum keeps the default int backing, so the
        /// level array passed to D3D11CreateDevice has 32-bit elements.
        /// </summary>
        public enum D3DFeatureLevel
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
        }

        private const long E_INVALIDARG = 0x80070057;
        /// <summary>
        /// Native export called by GetGPUInfo with an adapter name; its long result is stored as
        /// text under key 50.
        /// </summary>
        [DllImport("gdx.dll")]
        static extern long GetVGADedicatedMemory(string adapterName);
        /// <summary>
        /// Writes the installed memory to the out parameter in kilobytes and returns false on
        /// failure; the report method ignores the return value.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes);
        /// <summary>
        /// GetFeatureLevel passes IntPtr.Zero for the adapter, software module, device and
        /// immediate context, so only the return code and the reported feature level are used.
        /// </summary>
        [DllImport("d3d11.dll")]
        static extern long D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, D3DFeatureLevel[] featureLevels, uint featureLevelCount, uint sdkVersion, IntPtr device, out D3DFeatureLevel featureLevel, IntPtr immediateContext);
    }
}
