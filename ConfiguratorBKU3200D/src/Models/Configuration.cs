/*
 * Keeps one fire-extinguishing configuration in memory and edits it. It holds a device tree of
 * main BKUs, their slave BKUs, KLs and sensors keyed by DeviceAddress, next to numbered areas,
 * zones and deluge veils, plus the links between all of these. The Add, Remove, Attach and Detach
 * methods check limits from IConfigurationSetting and update both ends of a link. When they change
 * something they raise info.Version and then send the matching event through Dispatcher, if one is
 * set. Removals cascade through the private Clear* helpers, which call the public Remove and
 * Detach methods on snapshots of children, so a parent must stay registered until its children are
 * gone. Area 1 and zone 1 come from the constructor and cannot be removed; zones and sensors that
 * lose their container end up in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using ConfiguratorBKU3200D.Converters.DeviceTypes;
using ConfiguratorBKU3200D.Enums;

namespace ConfiguratorBKU3200D.Models;

/// <summary>
/// Owns every device, location and link of one configuration. Callers see them only through
/// interface types, while this class keeps the concrete BKU, KL, Sensor, Area, Zone and DelugeVeil
/// objects so it can update both sides of each link.
/// </summary>
internal class Configuration : IConfiguration
{
    /// <summary>
    /// Shared metadata. Each structural or value change made through this class increments its
    /// Version, so a Version that differs from a saved one shows that the configuration was edited.
    /// </summary>
    protected ConfigurationInfo info;

    /// <summary>
    /// Keyed by area number. Because it is a SortedDictionary, Areas enumerates in ascending number
    /// order; the zones and deluge veils dictionaries below behave the same way.
    /// </summary>
    protected SortedDictionary<int, Area> areas = new();

    /// <summary>
    /// While this is null, every change is still made but no event is raised. Once it is set, each
    /// event goes through Dispatcher.Invoke, which is synchronous, so a caller on another thread
    /// waits until the handlers on the dispatcher thread have finished. The constructor runs before
    /// anyone can assign it, so creating area 1 and zone 1 raises no events.
    /// </summary>
    public Dispatcher Dispatcher;

    protected SortedDictionary<int, Zone> zones = new();

    protected SortedDictionary<int, DelugeVeil> delugeVeils = new();

    /// <summary>
    /// Master and single BKUs, keyed by addresses of the form (main number, 0, 0, 0) as built in
    /// AddBKU.
    /// </summary>
    protected SortedDictionary<DeviceAddress, BKU> mainBKUs = new();

    /// <summary>
    /// Slave BKUs, keyed by (main number, slave number, 0, 0). Each one is also listed inside its
    /// master BKU, and both lists are kept in step.
    /// </summary>
    protected SortedDictionary<DeviceAddress, BKU> slaveBKUs = new();

    /// <summary>
    /// KLs keyed by (main, BKU, KL, 0). Each KL is also listed inside the BKU that owns it.
    /// </summary>
    protected SortedDictionary<DeviceAddress, KL> kls = new();

    /// <summary>
    /// Sensors keyed by their full four-part address. Each sensor is also held by its KL and
    /// registered with exactly one zone, whose number is in sensor.Zone.
    /// </summary>
    protected SortedDictionary<DeviceAddress, Sensor> sensors = new();

    /// <summary>
    /// Maps the address of the BKU that owns a master sensor's KL to the set of master (initiator)
    /// sensor addresses under that BKU. Masters are added when they gain a slave and removed when
    /// they lose their last one. Used to enforce Setting.MaxNumberMSensorsBKU per BKU.
    /// </summary>
    protected Dictionary<DeviceAddress, HashSet<DeviceAddress>> mSensorsBKU = new();

    /// <summary>
    /// Starts from an empty tree that holds area 1 and zone 1. Version is reset to 0 and then
    /// raised by AddArea and AddZone, so a new configuration reports Version 2. Setting must be
    /// assigned before those two calls because both read limits and defaults from it.
    /// </summary>
    public Configuration(IConfigurationSetting settings, ConfigurationInfo info)
    {
        this.info = info;
        this.info.Version = 0;
        Setting = settings;
        AddArea(1, Setting.AreaSettings.DefaultNumberStarts);
        AddZone(1, 1, Setting.ZoneSettings.DefaultExtinguishmentDelay, Setting.ZoneSettings.DefaultReductionDelay);
    }

    public IConfigurationSetting Setting { get; protected set; }

    /// <summary>
    /// Master and single BKUs, in the key order of mainBKUs.
    /// </summary>
    public IEnumerable<IBKU> MasterBKUs => mainBKUs.Values;

    /// <summary>
    /// Slave BKUs of all masters together, ordered only by their own number. Slaves with the same
    /// number under different masters therefore sit next to each other.
    /// </summary>
    public IEnumerable<IBKU> BKUs => slaveBKUs.Values.OrderBy(b => b.Number);

    public IEnumerable<IKL> KLs => kls.Values.OrderBy((KL k) => k.Address);

    public IEnumerable<ISensor> Sensors => sensors.Values.OrderBy((Sensor s) => s.Address);

    public IEnumerable<ISensor> SensorsWithoutExtinguishing => from i in sensors.Values
                                                               where !IsSensorWithoutExtinguishing(i)
                                                               orderby i.Address
                                                               select i;

    public IEnumerable<IArea> Areas => areas.Values;

    public IEnumerable<IZone> Zones => zones.Values;

    public IEnumerable<IDelugeVeil> DelugeVeils => delugeVeils.Values;

    public int NumberMasterBKUs => mainBKUs.Count;

    public int NumberBKUs => slaveBKUs.Count;

    public int NumberAllBKUs => NumberMasterBKUs + NumberBKUs;

    public int NumberZones => zones.Count;

    public int NumberAreas => areas.Count;

    public int NumberDelugeVeils => delugeVeils.Count;

    /// <summary>
    /// Every device as IDevice, in group order: main BKUs, then slave BKUs, then KLs, then sensors.
    /// Each group keeps its dictionary's key order.
    /// </summary>
    public IEnumerable<IDevice> Devices => mainBKUs.Values.Select((BKU d) => (IDevice)d).Concat(slaveBKUs.Values.Select((BKU d) => (IDevice)d)).Concat(kls.Values.Select((KL d) => (IDevice)d))
        .Concat(sensors.Values.Select((Sensor d) => (IDevice)d));

    public IConfigurationInfo Info => info;

    /// <summary>
    /// True if the address belongs to either a main BKU or a slave BKU.
    /// </summary>
    public bool ContainsBKU(DeviceAddress address)
    {
        if (!mainBKUs.ContainsKey(address))
        {
            return slaveBKUs.ContainsKey(address);
        }

        return true;
    }

    public bool ContainsKL(DeviceAddress address)
    {
        return kls.ContainsKey(address);
    }

    public bool ContainsSensor(DeviceAddress address)
    {
        return sensors.ContainsKey(address);
    }

    public bool ContainsArea(int number)
    {
        return areas.ContainsKey(number);
    }

    public bool ContainsZone(int number)
    {
        return zones.ContainsKey(number);
    }

    public bool ContainsDelugeVeil(int number)
    {
        return delugeVeils.ContainsKey(number);
    }

    /// <summary>
    /// Creates a master BKU, which can later receive slave BKUs through AddSlaveBKU.
    /// </summary>
    public IBKU AddMasterBKU(int mainBKUNum, int type, string description = "")
    {
        return AddBKU(mainBKUNum, type, BKUMode.MASTER, description);
    }

    /// <summary>
    /// Creates a single BKU, a main BKU that carries KLs itself. CopyBKU copies its KLs directly.
    /// </summary>
    public IBKU AddSingleBKU(int mainBKUNum, int type, string description = "")
    {
        return AddBKU(mainBKUNum, type, BKUMode.SINGLE, description);
    }

    /// <summary>
    /// Shared by AddMasterBKU and AddSingleBKU. The address always has zeros below the main number,
    /// so bkuNum 3 gives (3,0,0,0). A second BKU with main number 3 is rejected with IOException
    /// before anything is stored. The event is sent only after the BKU is stored and Version is
    /// raised.
    /// </summary>
    protected IBKU AddBKU(int bkuNum, int type, BKUMode mode, string description = "")
    {
        DeviceAddress deviceAddress = new DeviceAddress(bkuNum, 0, 0, 0);
        if (mainBKUs.ContainsKey(deviceAddress))
        {
            throw new IOException($"БКУ с адресом {bkuNum} уже существует.");
        }

        BKU bKU = new BKU(deviceAddress, mode, Setting.GetDeviceTypeInfo(type))
        {
            Description = description
        };
        if (mode != BKUMode.SLAVE)
        {
            bKU = new BKU(deviceAddress, mode, Setting.GetDeviceTypeInfo(type))
            {
                Description = description,
                ExternalOuputCounter = 0,
                ExternalInputCounter = 0
            };
        }

        mainBKUs.Add(deviceAddress, bKU);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.BKUAdded?.Invoke(bKU);
        });
        return bKU;
    }

    /// <summary>
    /// Adds slave number bkuNum under an existing master. Checks run in order: the master exists,
    /// it has no slave with that number, and its slave count is below RangeBKUs.Count. That count
    /// comes from the type being added, with DefaultBKUTypeSetting as fallback. For example, with
    /// eight entries in RangeBKUs, a master that already holds eight slaves refuses a ninth.
    /// </summary>
    public IBKU AddSlaveBKU(int mainBKUNum, int bkuNum, int type, string description = "")
    {
        BKUTypeSetting bKUTypeSetting = (Setting.GetDeviceTypeInfo(type).Setting as BKUTypeSetting) ?? Setting.DefaultBKUTypeSetting;
        DeviceAddress deviceAddress = new DeviceAddress(mainBKUNum, 0, 0, 0);
        if (!mainBKUs.ContainsKey(deviceAddress))
        {
            throw new IOException($"Не найден головной БКУ с адресом {mainBKUNum}");
        }

        BKU bKU = mainBKUs[deviceAddress];
        if (bKU.ContainsBKU(bkuNum))
        {
            throw new IOException($"Мастер БКУ с адресом {mainBKUNum} уже содержит ведомый БКУ с номером {bkuNum}");
        }

        if (bKU.CountBKU >= bKUTypeSetting.RangeBKUs.Count)
        {
            throw new IOException($"{bKU} не поддерживает более {bKUTypeSetting.RangeBKUs.Count} дочерних БКУ");
        }

        DeviceAddress slaveAddress = new DeviceAddress(mainBKUNum, bkuNum, 0, 0);
        BKU slaveBKU = new BKU(slaveAddress, BKUMode.SLAVE, Setting.GetDeviceTypeInfo(type))
        {
            Description = description
        };
        // The slave is linked into its master before it enters slaveBKUs. RemoveBKU later takes it
        // out of both places, so the two must agree.
        bKU.AddBKU(slaveBKU);
        slaveBKUs.Add(slaveBKU.Address, slaveBKU);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.BKUAdded?.Invoke(slaveBKU);
        });
        return slaveBKU;
    }

    /// <summary>
    /// Removes a main or slave BKU. ClearBKU runs first and removes the child slave BKUs and KLs,
    /// and through them the sensors and their links, while this BKU can still be found by
    /// GetSourceBKU. Only then is the BKU dropped from its dictionary. Removing a master therefore
    /// raises a removal event for every nested device before its own.
    /// </summary>
    public void RemoveBKU(DeviceAddress address)
    {
        BKU bKU = GetSourceBKU(address);
        ClearBKU(bKU);
        switch (bKU.Mode)
        {
            case BKUMode.MASTER:
            case BKUMode.SINGLE:
                {
                    mainBKUs.Remove(address);
                    break;
                }
            case BKUMode.SLAVE:
                slaveBKUs.Remove(address);
                // A slave is also unlinked from its master, which is looked up by the address
                // reduced to its main part.
                GetSourceBKU(bKU.Address.MainBKUA).RemoveBKU(bKU.Number);
                break;
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.BKURemoved?.Invoke(bKU);
        });
    }

    /// <summary>
    /// Looks in main BKUs first, then in slaves. Throws IOException when neither holds the address,
    /// so callers never receive null.
    /// </summary>
    private BKU GetSourceBKU(DeviceAddress address)
    {
        if (mainBKUs.ContainsKey(address))
        {
            return mainBKUs[address];
        }

        if (slaveBKUs.ContainsKey(address))
        {
            return slaveBKUs[address];
        }

        throw new IOException($"Не найдет БКУ с адресом {address}");
    }

    public IBKU GetBKU(DeviceAddress address)
    {
        return GetSourceBKU(address);
    }

    /// <summary>
    /// Adds KL klNum to the BKU at (main, bku, 0, 0); for a master or single BKU, pass bkuNum 0.
    /// The count limit comes from the parent BKU's type (RangeKLs.Count, with the default setting
    /// as fallback), not from the KL type. A KL number that already exists throws without reaching
    /// the capacity check. On either failure nothing is stored.
    /// </summary>
    public IKL AddKL(int mainBKUNum, int bkuNum, int klNum, int type, string description = "")
    {
        if (!(Setting.GetDeviceTypeInfo(type).Setting is KLTypeSetting))
        {
            _ = Setting.DefaultKLTypeSetting;
        }

        DeviceAddress klAddress = new DeviceAddress(mainBKUNum, bkuNum, 0, 0);
        BKU bku = GetSourceBKU(klAddress);
        BKUTypeSetting bKUTypeSetting = (bku.Type.Setting as BKUTypeSetting) ?? Setting.DefaultBKUTypeSetting;
        if (!bku.ContainsKL(klNum))
        {
            if (bku.CountKL >= bKUTypeSetting.RangeKLs.Count)
            {
                throw new IOException($"{bku} не поддерживает более {bKUTypeSetting.RangeKLs.Count} КЛ");
            }

            KL kL = new KL(bku, new DeviceAddress(mainBKUNum, bkuNum, klNum, 0), Setting.GetDeviceTypeInfo(type))
            {
                Description = description
            };
            bku.AddKL(kL);
            kls.Add(kL.Address, kL);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.KLAdded?.Invoke(kL);
            });
            return kL;
        }

        throw new IOException($"БКУ с номером {bku} уже содержит КЛ с номером {klNum}");
    }

    /// <summary>
    /// Copies a BKU subtree to newAddress by replaying Add calls, so every limit, duplicate check,
    /// Version bump and event applies as it would for a manual add. A master copies its slave BKUs
    /// under the new main number and keeps their slave numbers. Single and slave BKUs copy their
    /// KLs, which in turn copy their sensors. There is no rollback: if an Add throws partway
    /// through, the devices copied so far stay.
    /// </summary>
    public void CopyBKU(DeviceAddress oldAddress, DeviceAddress newAddress)
    {
        BKU sourceBKU = GetSourceBKU(oldAddress);
        IBKU iBKU = null;
        switch (sourceBKU.Mode)
        {
            case BKUMode.MASTER:
                {
                    iBKU = AddMasterBKU(newAddress.MainBKU, sourceBKU.Type.Id, sourceBKU.Description);
                    {
                        foreach (IBKU bKU in sourceBKU.BKUs)
                        {
                            // Each recursive call reaches the SLAVE case, which copies that
                            // slave's KLs under the new main number.
                            CopyBKU(bKU.Address, new DeviceAddress(iBKU.Address.MainBKU, bKU.Number, 0, 0));
                        }

                        break;
                    }
                }
            case BKUMode.SINGLE:
                {
                    iBKU = AddSingleBKU(newAddress.MainBKU, sourceBKU.Type.Id, sourceBKU.Description);
                    {
                        foreach (IKL kL in sourceBKU.KLs)
                        {
                            CopyKL(kL.Address, new DeviceAddress(newAddress.MainBKU, newAddress.BKU, kL.Number, 0));
                        }

                        break;
                    }
                }
            case BKUMode.SLAVE:
                {
                    iBKU = AddSlaveBKU(newAddress.MainBKU, newAddress.BKU, sourceBKU.Type.Id, sourceBKU.Description);
                    foreach (IKL kL in sourceBKU.KLs)
                    {
                        CopyKL(kL.Address, new DeviceAddress(newAddress.MainBKU, newAddress.BKU, kL.Number, 0));
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Adds a KL at newAddress with the source KL's type and description. Each sensor is then
    /// copied to the same sensor number under the new KL.
    /// </summary>
    public void CopyKL(DeviceAddress oldAddress, DeviceAddress newAddress)
    {
        KL sourceKL = GetSourceKL(oldAddress);
        AddKL(newAddress.MainBKU, newAddress.BKU, newAddress.KL, sourceKL.Type.Id, sourceKL.Description);
        foreach (ISensor sensor in sourceKL.Sensors)
        {
            CopySensor(sensor.Address, new DeviceAddress(newAddress.MainBKU, newAddress.BKU, newAddress.KL, sensor.Number));
        }
    }

    /// <summary>
    /// Recreates the sensor at newAddress with its type, zone, description and external input and
    /// output settings. Only the values passed to AddSensor carry over. Links to other sensors,
    /// slave zones and deluge veils are not recreated.
    /// </summary>
    public void CopySensor(DeviceAddress oldAddress, DeviceAddress newAddress)
    {
        Sensor sourceSensor = GetSourceSensor(oldAddress);
        AddSensor(newAddress.MainBKU, newAddress.BKU, newAddress.KL, newAddress.Sensor, sourceSensor.Type.Id, sourceSensor.ExternalOuputTypeString, sourceSensor.ExternalOuputTypeId, sourceSensor.ExternalOuputZoneNumber, sourceSensor.ExternalOuputDelay, sourceSensor.Zone, sourceSensor.Description, sourceSensor.ExternalInputTypeString, sourceSensor.ExternalInputTypeId, sourceSensor.ExternalInputZoneNumber, sourceSensor.ExternalInputDelayReductionTime);
    }

    /// <summary>
    /// The order of steps matters. The KL is first unlinked from its BKU. ClearKL then removes its
    /// sensors, and each removal finds this KL through GetSourceKL, so the KL leaves kls only
    /// afterwards. An unknown address throws IOException.
    /// </summary>
    public void RemoveKL(DeviceAddress address)
    {
        if (kls.ContainsKey(address))
        {
            KL kL = kls[address];
            GetSourceBKU(address.BKUA).RemoveKL(kL.Number);
            ClearKL(kL);
            kls.Remove(address);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.KLRemoved?.Invoke(kL);
            });
            return;
        }

        throw new IOException($"КЛ с адресом {address} не найден");
    }

    /// <summary>
    /// Throws IOException instead of returning null for an unknown KL address.
    /// </summary>
    private KL GetSourceKL(DeviceAddress klAddress)
    {
        if (kls.ContainsKey(klAddress))
        {
            return kls[klAddress];
        }

        throw new IOException($"Не найдет КЛ с адресом {klAddress}");
    }

    public IKL GetKL(DeviceAddress klAddress)
    {
        return GetSourceKL(klAddress);
    }

    /// <summary>
    /// Every parameter after type has a default, so a plain sensor needs only its address parts and
    /// type and lands in zone 1. All checks (duplicate number, KL capacity, per-system external
    /// limits, zone existence) run before anything is stored.
    /// </summary>
    public ISensor AddSensor(int mainBKUNum, int bkuNum, int klNum, int sensorNum, int type, string requestExternalOuputType = "", byte requestExternalOuputTypeID = 0, int externalOuputZoneNumber = 0, int externalOuputDelay = 0, int zone = 1, string description = "", string requestExternalInputType = "", byte requestExternalInputTypeID = 0, int externalInputZoneNumber = 0, byte externalInputDelayReductionTime = 0)
    {
        if (!(Setting.GetDeviceTypeInfo(type).Setting is SensorTypeSetting))
        {
            _ = Setting.DefaultSensorTypeSetting;
        }

        // For example, AddSensor(2, 1, 3, 5, ...) looks up the KL at (2,1,3,0) and creates the
        // sensor at (2,1,3,5).
        DeviceAddress klAddress = new DeviceAddress(mainBKUNum, bkuNum, klNum, 0);
        KL kL = GetSourceKL(klAddress);
        KLTypeSetting kLTypeSetting = (kL.Type.Setting as KLTypeSetting) ?? Setting.DefaultKLTypeSetting;
        if (!kL.ContainsSensor(sensorNum))
        {
            // This limit comes from the parent KL's type (RangeSensors.Count), with
            // DefaultKLTypeSetting as fallback.
            if (kL.CountSensors >= kLTypeSetting.RangeSensors.Count)
            {
                throw new IOException($"{kL} не поддерживает более {kLTypeSetting.RangeSensors.Count} АУ");
            }

            // The per-system limits on external outputs and inputs come from the first BKU setting
            // in the list, whatever the type of this BKU. Sensors are counted only within the same
            // main BKU, slaves included, only if they have the same device type, and only for an
            // external output or external input type.
            BKUTypeSetting defaultBKUTypeSetting = Setting.BKUSettings.FirstOrDefault();
            DeviceAddress bKUA = new DeviceAddress(mainBKUNum, 0, 0, 0);
            SensorTypeSetting sensorTypeSetting = Setting.GetDeviceTypeInfo(type).Setting as SensorTypeSetting ?? Setting.DefaultSensorTypeSetting;
            // If the new type is not an external output, the lambda's first test is false and the
            // array stays empty, and the same holds for inputs. Take an input limit of 4: with
            // four sensors of this type already under main BKU 2, adding a fifth throws.
            ISensor[] outputSensors = Sensors.Where(p => sensorTypeSetting.IsExternalOutput && p.Address.MainBKUA == bKUA && p.Type.Id == type).ToArray();
            ISensor[] inputSensors = Sensors.Where(p => sensorTypeSetting.IsExternal && p.Address.MainBKUA == bKUA && p.Type.Id == type).ToArray();
            if (outputSensors.Length >= defaultBKUTypeSetting.MaxNumberExternalOuput || inputSensors.Length >= defaultBKUTypeSetting.MaxNumberExternalInput)
            {
                throw new IOException("Некоректный файл конфигурации,  на систему допустимо не более 50 МКП-СА и Р и не более 50 МC-СА!");
            }

            // A missing zone number throws here, before the sensor is registered anywhere.
            GetSourceZone(zone);
            Sensor sensor = new Sensor(kL, new DeviceAddress(mainBKUNum, bkuNum, klNum, sensorNum), Setting.GetDeviceTypeInfo(type))
            {
                Zone = zone,
                Description = description,
                ExternalOuputZoneNumber = externalOuputZoneNumber,
                ExternalOuputDelay = externalOuputDelay,
                ExternalOuputTypeString = requestExternalOuputType,
                ExternalOuputTypeId = requestExternalOuputTypeID,
                ExternalInputTypeId = requestExternalInputTypeID,
                ExternalInputTypeString = requestExternalInputType,
                ExternalInputDelayReductionTime = externalInputDelayReductionTime,
                ExternalInputZoneNumber = externalInputZoneNumber
            };
            // The sensor is registered with its KL first, then in sensors. AttachSensorToZone
            // needs it in sensors because it finds the sensor by address.
            kL.AddSensor(sensor);
            sensors.Add(sensor.Address, sensor);
            // The new sensor already has Zone set, so AttachSensorToZone removes it from that same
            // zone and adds it back. The result is that it is registered with its zone.
            AttachSensorToZone(zone, sensor.Address);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.SensorAdded?.Invoke(sensor);
            });
            return sensor;
        }

        throw new IOException($"КЛ с адресом {kL.Address} уже содержит АУ с номером {sensorNum}");
    }

    /// <summary>
    /// Returns true or throws IOException; it never returns false. The sensor is first unlinked
    /// from its KL. ClearSensor then drops its zone membership and all its sensor, zone and deluge
    /// veil links while it is still in sensors, because those Detach calls look the sensor up by
    /// address.
    /// </summary>
    public bool RemoveSensor(DeviceAddress address)
    {
        if (sensors.ContainsKey(address))
        {
            Sensor sensor = sensors[address];
            GetSourceKL(address.KLA).RemoveSensor(sensor.Number);
            ClearSensor(sensor);
            sensors.Remove(address);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.SensorRemoved?.Invoke(sensor);
            });
            return true;
        }

        throw new IOException($"АУ с адресом {address} не найдено");
    }

    /// <summary>
    /// Throws IOException instead of returning null for an unknown sensor address.
    /// </summary>
    private Sensor GetSourceSensor(DeviceAddress sensorAddress)
    {
        if (sensors.ContainsKey(sensorAddress))
        {
            return sensors[sensorAddress];
        }

        throw new IOException($"АУ с адресом {sensorAddress} не найден");
    }

    public ISensor GetSensor(DeviceAddress sensorAddress)
    {
        return GetSourceSensor(sensorAddress);
    }

    /// <summary>
    /// The count limit is checked before the duplicate check, so when the configuration is full a
    /// repeated number reports the limit rather than the duplicate.
    /// </summary>
    public IArea AddArea(int areaNumber, int maxNumberStarts, string description = "")
    {
        if (areas.Count >= Setting.RangeAreas.Count)
        {
            throw new IOException($"Допустимо не более {Setting.RangeAreas.Count} областей");
        }

        if (!areas.ContainsKey(areaNumber))
        {
            Area area = new Area(areaNumber, maxNumberStarts)
            {
                Description = description
            };
            areas.Add(areaNumber, area);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.AreaAdded?.Invoke(area);
            });
            return area;
        }

        throw new IOException($"Область {areaNumber} уже существует.");
    }

    /// <summary>
    /// Area 1 is permanent, and asking to remove it returns false. Any other area first loses all
    /// its zones through RemoveZone, which moves those zones' sensors to zone 1, and then the area
    /// itself is removed. An unknown number throws.
    /// </summary>
    public bool RemoveArea(int areaNumber)
    {
        if (areaNumber == 1)
        {
            return false;
        }

        if (areas.ContainsKey(areaNumber))
        {
            Area area = areas[areaNumber];
            ClearArea(area);
            areas.Remove(areaNumber);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.AreaRemoved?.Invoke(area);
            });
            return true;
        }

        throw new IOException($"Область {areaNumber} не существует.");
    }

    private Area GetSourceArea(int number)
    {
        if (areas.ContainsKey(number))
        {
            return areas[number];
        }

        throw new IOException($"Область {number} не существует.");
    }

    public IArea GetArea(int number)
    {
        return GetSourceArea(number);
    }

    /// <summary>
    /// Checks the limit before the duplicate, in the same order as AddArea. Zone 1 is always placed
    /// in area 1 whatever areaNumber says, which is how the constructor builds it; any other zone
    /// needs an existing area. The zone stores its area number and is also listed inside that area.
    /// </summary>
    public IZone AddZone(int areaNumber, int zoneNumber, int extinguishmentDelay, int reductionDelay, string description = "")
    {
        if (zones.Count >= Setting.RangeZones.Count)
        {
            throw new IOException($"Допустимо не более {Setting.RangeZones.Count} зон");
        }

        if (zones.ContainsKey(zoneNumber))
        {
            throw new IOException($"Зона {zoneNumber} уже существует");
        }

        Area area;
        if (zoneNumber == 1)
        {
            area = areas[1];
        }
        else
        {
            if (!areas.ContainsKey(areaNumber))
            {
                throw new IOException($"Область {areaNumber} не существует.");
            }

            area = areas[areaNumber];
        }

        Zone zone = new Zone(area.Number, zoneNumber, extinguishmentDelay, reductionDelay)
        {
            Description = description
        };
        zones.Add(zoneNumber, zone);
        area.AddZone(zone);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.ZoneAdded?.Invoke(zone);
        });
        return zone;
    }

    /// <summary>
    /// Zone 1 is permanent, and asking to remove it returns false. Any other zone first leaves its
    /// area. ClearZone then moves its sensors to zone 1 and detaches its external sensors and
    /// deluge veils while the zone is still in zones, because AttachSensorToZone looks up the
    /// sensor's old zone by number.
    /// </summary>
    public bool RemoveZone(int number)
    {
        if (number == 1)
        {
            return false;
        }

        Zone zone = GetSourceZone(number);
        GetSourceArea(zone.Area).RemoveZone(zone.Number);
        ClearZone(zone);
        zones.Remove(number);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.ZoneRemoved?.Invoke(zone);
        });
        return true;
    }

    /// <summary>
    /// Throws IOException for an unknown zone number. AddSensor relies on this to reject a missing
    /// zone.
    /// </summary>
    private Zone GetSourceZone(int number)
    {
        if (zones.ContainsKey(number))
        {
            return zones[number];
        }

        throw new IOException($"Зона {number} не существует.");
    }

    public IZone GetZone(int number)
    {
        return GetSourceZone(number);
    }

    /// <summary>
    /// Checks the limit before the duplicate, as AddArea does. A new deluge veil has no links.
    /// </summary>
    public IDelugeVeil AddDelugeVeil(int delugeVeilNumber, string description = "")
    {
        if (delugeVeils.Count >= Setting.RangeDelugeVeils.Count)
        {
            throw new IOException($"Допустимо не более {Setting.RangeDelugeVeils.Count} дренчерных завес");
        }

        if (!delugeVeils.ContainsKey(delugeVeilNumber))
        {
            DelugeVeil delugeVeil = new DelugeVeil(delugeVeilNumber)
            {
                Description = description
            };
            delugeVeils.Add(delugeVeilNumber, delugeVeil);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.DelugeVeilAdded?.Invoke(delugeVeil);
            });
            return delugeVeil;
        }

        throw new IOException($"Дренчерная завеса {delugeVeilNumber} уже существует.");
    }

    /// <summary>
    /// Unlinks all slave sensors and master zones before dropping the veil. Returns true or throws;
    /// it never returns false.
    /// </summary>
    public bool RemoveDelugeVeil(int delugeVeilNumber)
    {
        if (delugeVeils.ContainsKey(delugeVeilNumber))
        {
            DelugeVeil delugeVeil = delugeVeils[delugeVeilNumber];
            ClearDelugeVeil(delugeVeil);
            delugeVeils.Remove(delugeVeilNumber);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.DelugeVeilRemoved?.Invoke(delugeVeil);
            });
            return true;
        }

        throw new IOException($"Дренчерная завеса {delugeVeilNumber}не существует.");
    }

    private DelugeVeil GetSourceDelugeVeil(int number)
    {
        if (delugeVeils.ContainsKey(number))
        {
            return delugeVeils[number];
        }

        throw new IOException($"Дренчерная завеса {number}не существует.");
    }

    public IDelugeVeil GetDelugeVeil(int number)
    {
        return GetSourceDelugeVeil(number);
    }

    /// <summary>
    /// The number of sensors per deluge veil is capped by DelugeVeilSettings.NumberSlaveSensors.
    /// The link is written on both the veil and the sensor, so that ClearSensor and ClearDelugeVeil
    /// can each find and undo it from their side.
    /// </summary>
    public void AttachSensorToDelugeVeil(int delugeVeilNumber, DeviceAddress sensorAddress)
    {
        DelugeVeil sourceDelugeVeil = GetSourceDelugeVeil(delugeVeilNumber);
        Sensor sourceSensor = GetSourceSensor(sensorAddress);
        if (sourceDelugeVeil.CountSlaveSensors >= Setting.DelugeVeilSettings.NumberSlaveSensors)
        {
            throw new IOException($"Дренчер может содержать не более {Setting.DelugeVeilSettings.NumberSlaveSensors} зависимых АУ");
        }

        sourceDelugeVeil.AddSlaveSensor(sourceSensor);
        sourceSensor.AddMasterDelugeVeil(sourceDelugeVeil);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.SensorToDelugeVeilAttached?.Invoke(sourceDelugeVeil, sourceSensor);
        });
    }

    /// <summary>
    /// Undoes both sides of the link made by AttachSensorToDelugeVeil. Both objects must exist, or
    /// IOException is thrown.
    /// </summary>
    public void DetachSensorToDelugeVeil(int delugeVeilNumber, DeviceAddress sensorAddress)
    {
        DelugeVeil sourceDelugeVeil = GetSourceDelugeVeil(delugeVeilNumber);
        Sensor sourceSensor = GetSourceSensor(sensorAddress);
        sourceDelugeVeil.RemoveSlaveSensor(sourceSensor);
        sourceSensor.RemoveMasterDelugeVeil(sourceDelugeVeil);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.SensorToDelugeVeilDetached?.Invoke(sourceDelugeVeil, sourceSensor);
        });
    }

    /// <summary>
    /// Capacity is counted per zone against ZoneSettings.NumSlaveDelugeVeils. A veil may have
    /// several master zones, and each link is stored on both sides.
    /// </summary>
    public void AttachDelugeVeilToZone(int zoneNumber, int delugeVeilNumber)
    {
        DelugeVeil sourceDelugeVeil = GetSourceDelugeVeil(delugeVeilNumber);
        Zone sourceZone = GetSourceZone(zoneNumber);
        if (sourceZone.CountDelugeVeils >= Setting.ZoneSettings.NumSlaveDelugeVeils)
        {
            throw new IOException($"Зона может содержать не более {Setting.ZoneSettings.NumSlaveDelugeVeils} зависимых дренчеров");
        }

        sourceZone.AddDelugeVeil(sourceDelugeVeil);
        sourceDelugeVeil.AddMasterZone(sourceZone);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.DelugeVeilToZoneAttached?.Invoke(sourceZone, sourceDelugeVeil);
        });
    }

    /// <summary>
    /// Reverses AttachDelugeVeilToZone on both sides, after checking that both objects exist.
    /// </summary>
    public void DetachDelugeVeilToZone(int zoneNumber, int delugeVeilNumber)
    {
        DelugeVeil sourceDelugeVeil = GetSourceDelugeVeil(delugeVeilNumber);
        Zone sourceZone = GetSourceZone(zoneNumber);
        sourceZone.RemoveDelugeVeil(sourceDelugeVeil);
        sourceDelugeVeil.RemoveMasterZone(sourceZone);
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.DelugeVeilToZoneDetached?.Invoke(sourceZone, sourceDelugeVeil);
        });
    }

    /// <summary>
    /// Makes sAddress a slave of mAddress. The two must be distinct sensors under the same main
    /// BKU, and the master must be below its type's NumSlaveSensors. The master's BKU may also hold
    /// at most Setting.MaxNumberMSensorsBKU initiators, but a master already in that set passes
    /// this check. With a limit of 2 and masters A and B recorded, A can gain more slaves while a
    /// new master C is refused. That check throws a plain Exception rather than IOException.
    /// </summary>
    public void AttachSensorToSensor(DeviceAddress mAddress, DeviceAddress sAddress)
    {
        if (mAddress.Equals(sAddress))
        {
            throw new IOException("Привязка сам на себя не поддерживается");
        }

        if (mAddress.MainBKUA != sAddress.MainBKUA)
        {
            throw new IOException("Привязки между головными БКУ не поддреживаются");
        }

        Sensor sMSensor = GetSourceSensor(mAddress);
        Sensor sSensor = GetSourceSensor(sAddress);
        SensorTypeSetting sensorTypeSetting = (sMSensor.Type.Setting as SensorTypeSetting) ?? Setting.DefaultSensorTypeSetting;
        if (sMSensor.CountSlaveSensors >= sensorTypeSetting.NumSlaveSensors)
        {
            throw new IOException($"АУ должен может содержать не более {sensorTypeSetting.NumSlaveSensors} зависимых АУ");
        }

        DeviceAddress key = sMSensor.KL.BKU.Address;
        if (mSensorsBKU.ContainsKey(key) && mSensorsBKU[key].Count >= Setting.MaxNumberMSensorsBKU && !mSensorsBKU[key].Contains(sMSensor.Address))
        {
            throw new Exception($"БКУ не может содержать более {Setting.MaxNumberMSensorsBKU} АУ инициаторов");
        }

        // Both sides must report success. Only then is the master recorded as an initiator,
        // Version raised and the event sent. If AddSlaveSensor returns false, nothing else
        // changes.
        if (sMSensor.AddSlaveSensor(sSensor) && sSensor.AddMasterSensor(sMSensor))
        {
            if (mSensorsBKU.ContainsKey(key))
            {
                mSensorsBKU[key].Add(sMSensor.Address);
            }
            else
            {
                mSensorsBKU.Add(key, new HashSet<DeviceAddress> { sMSensor.Address });
            }

            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.SensorToSensorAttached?.Invoke(sMSensor, sSensor);
            });
        }
    }

    /// <summary>
    /// Reverses AttachSensorToSensor. A call with equal addresses throws, and both sensors must
    /// exist. If either Remove call reports false, neither Version nor the event is touched.
    /// </summary>
    public void DetachSensorToSensor(DeviceAddress mAddress, DeviceAddress sAddress)
    {
        if (mAddress.Equals(sAddress))
        {
            throw new IOException("Адреса не могут быть одинаковыми");
        }

        Sensor masterSensor = GetSourceSensor(mAddress);
        Sensor slaveSensor = GetSourceSensor(sAddress);
        // The master leaves the initiator set only with its last slave, because the set holds
        // addresses, not counts.
        if (masterSensor.RemoveSlaveSensor(slaveSensor) && slaveSensor.RemoveMasterSensor(masterSensor))
        {
            if (masterSensor.CountSlaveSensors == 0 && mSensorsBKU.ContainsKey(masterSensor.KL.BKU.Address))
            {
                mSensorsBKU[masterSensor.KL.BKU.Address].Remove(masterSensor.Address);
            }

            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.SensorToSensorDetached?.Invoke(masterSensor, slaveSensor);
            });
        }
    }

    /// <summary>
    /// Moves a sensor from its current zone (sensor.Zone) to zoneNumber: it is removed from the old
    /// zone, added to the new one, and then sensor.Zone is updated. Both zones must exist. The
    /// event carries the old zone, the new zone and the sensor.
    /// </summary>
    public void AttachSensorToZone(int zoneNumber, DeviceAddress sensorAddress)
    {
        Zone zone = GetSourceZone(zoneNumber);
        Sensor sensor = GetSourceSensor(sensorAddress);
        Zone sourceZone = GetSourceZone(sensor.Zone);
        sourceZone.RemoveSensor(sensor);
        zone.AddSensor(sensor);
        sensor.Zone = zone.Number;
        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.SensorToZoneAttached?.Invoke(sourceZone, zone, sensor);
        });
    }

    /// <summary>
    /// Only sensors whose type setting, or the default setting, has IsExternal may own slave zones,
    /// up to NumSlaveZones of them; any other sensor throws IOException. The link is stored on both
    /// the sensor and the zone.
    /// </summary>
    public void AttachZoneToExternalSensor(DeviceAddress sensorAddress, int zoneNumber)
    {
        Zone zone = GetSourceZone(zoneNumber);
        Sensor sourceSensor = GetSourceSensor(sensorAddress);
        if ((sourceSensor.Type.Setting as SensorTypeSetting ?? Setting.DefaultSensorTypeSetting).IsExternal)
        {
            if (sourceSensor.CountSlaveZones >= (sourceSensor.Type.Setting as SensorTypeSetting ?? Setting.DefaultSensorTypeSetting).NumSlaveZones)
            {
                throw new IOException($"{sourceSensor} может содержать не более {(sourceSensor.Type.Setting as SensorTypeSetting ?? Setting.DefaultSensorTypeSetting).NumSlaveZones} зависимых зон");
            }

            sourceSensor.AddSlaveZone(zone);
            zone.AddMasterSensor(sourceSensor);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.ZoneToExternalSensorAttached?.Invoke(sourceSensor, zone);
            });
            return;
        }

        throw new IOException($"Попытка добавить зависимую зону {zoneNumber} не к МС-АУ {sensorAddress}");
    }

    /// <summary>
    /// Undoes that link under the same IsExternal check. ClearSensor and ClearZone call it for
    /// every recorded link.
    /// </summary>
    public void DetachZoneToExternalSensor(DeviceAddress sensorAddress, int zoneNumber)
    {
        Zone zone = GetSourceZone(zoneNumber);
        Sensor sensor = GetSourceSensor(sensorAddress);
        if ((sensor.Type.Setting as SensorTypeSetting ?? Setting.DefaultSensorTypeSetting).IsExternal)
        {
            sensor.RemoveSlaveZone(zone);
            zone.RemoveMasterSensor(sensor);
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.ZoneToExternalSensorDetached?.Invoke(sensor, zone);
            });
            return;
        }

        throw new IOException($"Попытка добавить зависимую зону {zoneNumber} не к МС-АУ {sensorAddress}");
    }

    /// <summary>
    /// Moves a zone to another area. Both must exist or it throws. It does nothing when the zone is
    /// already in that area or is zone 1, so zone 1 stays in area 1.
    /// </summary>
    public void AttachZoneToArea(int zoneNum, int areaNum)
    {
        Area area = GetSourceArea(areaNum);
        Zone sourceZone = GetSourceZone(zoneNum);
        if (sourceZone.Area != areaNum && zoneNum != 1)
        {
            Area sourceArea = GetSourceArea(sourceZone.Area);
            sourceArea.RemoveZone(zoneNum);
            area.AddZone(sourceZone);
            sourceZone.Area = area.Number;
            info.Version++;
            Dispatcher?.Invoke(delegate
            {
                this.ZoneToAreaAttached?.Invoke(sourceArea, area, sourceZone);
            });
        }
    }

    /// <summary>
    /// Works on ToArray snapshots because RemoveBKU and RemoveKL take each child out of this BKU's
    /// own lists while the loop is running. Slave BKUs go first, then KLs.
    /// </summary>
    private void ClearBKU(BKU bku)
    {
        foreach (IBKU iBKU in bku.BKUs.ToArray())
        {
            RemoveBKU(iBKU.Address);
        }

        foreach (IKL iKL in bku.KLs.ToArray())
        {
            RemoveKL(iKL.Address);
        }
    }

    /// <summary>
    /// Uses a snapshot for the same reason: RemoveSensor takes each sensor out of this KL's list.
    /// </summary>
    private void ClearKL(KL kl)
    {
        foreach (ISensor iSensor in kl.Sensors.ToArray())
        {
            RemoveSensor(iSensor.Address);
        }
    }

    /// <summary>
    /// Drops every reference to the sensor: its zone, the links where it is master (slave sensors,
    /// slave zones) and the links where it is slave (master sensors, deluge veils). Each Detach
    /// call adds its own Version bump and event. The zone is found by number, so it must still
    /// exist.
    /// </summary>
    private void ClearSensor(Sensor sensor)
    {
        GetSourceZone(sensor.Zone).RemoveSensor(sensor);
        foreach (ISensor slaveSensor in sensor.SlaveSensors.ToArray())
        {
            DetachSensorToSensor(sensor.Address, slaveSensor.Address);
        }

        foreach (IZone iZone in sensor.SlaveZones.ToArray())
        {
            DetachZoneToExternalSensor(sensor.Address, iZone.Number);
        }

        foreach (ISensor masterSensor in sensor.MasterSensors.ToArray())
        {
            DetachSensorToSensor(masterSensor.Address, sensor.Address);
        }

        foreach (IDelugeVeil iDelugeVeil in sensor.MasterDelugeVeils.ToArray())
        {
            DetachSensorToDelugeVeil(iDelugeVeil.Number, sensor.Address);
        }
    }

    /// <summary>
    /// Uses snapshots because each Detach call changes the veil's own lists. Each call also raises
    /// its own event.
    /// </summary>
    private void ClearDelugeVeil(DelugeVeil delugeVeil)
    {
        foreach (ISensor iSensor in delugeVeil.SlaveSensors.ToArray())
        {
            DetachSensorToDelugeVeil(delugeVeil.Number, iSensor.Address);
        }

        foreach (IZone iZone in delugeVeil.MasterZones.ToArray())
        {
            DetachDelugeVeilToZone(iZone.Number, delugeVeil.Number);
        }
    }

    /// <summary>
    /// RemoveZone refuses zone 1, but that never matters here. Zone 1 only ever sits in area 1, and
    /// RemoveArea never clears area 1.
    /// </summary>
    private void ClearArea(Area area)
    {
        foreach (IZone iZone in area.Zones.ToArray())
        {
            RemoveZone(iZone.Number);
        }
    }

    /// <summary>
    /// Sensors are moved to zone 1, so no sensor is left without a zone. Zone 1 itself is never
    /// cleared, because RemoveZone refuses it.
    /// </summary>
    private void ClearZone(Zone zone)
    {
        foreach (ISensor sensor in zone.Sensors.ToArray())
        {
            zone.RemoveSensor(sensor);
            AttachSensorToZone(1, sensor.Address);
        }

        foreach (ISensor iSensor in zone.MasterSensors.ToArray())
        {
            DetachZoneToExternalSensor(iSensor.Address, zone.Number);
        }

        foreach (IDelugeVeil iDelugeVeil in zone.DelugeVeils.ToArray())
        {
            DetachDelugeVeilToZone(zone.Number, iDelugeVeil.Number);
        }
    }

    /// <summary>
    /// Events are raised only through Dispatcher and only after the change is stored. When
    /// Dispatcher is null, none of them fire.
    /// </summary>
    public event AreaChangedHandler AreaAdded;

    public event AreaChangedHandler AreaRemoved;

    public event BKUChangedHandler BKUAdded;

    public event BKUChangedHandler BKURemoved;

    public event ConnectionZoneToDelugeVeilChangedHandler DelugeVeilToZoneAttached;

    public event ConnectionZoneToDelugeVeilChangedHandler DelugeVeilToZoneDetached;

    public event TextValueChanged DescriptionChanged;

    public event KLChangedHandler KLAdded;

    public event KLChangedHandler KLRemoved;

    public event TextValueChanged NameChanged;

    public event SensorChangedHandler SensorAdded;

    public event SensorChangedHandler SensorRemoved;

    public event ConnectionSensorToDelugeVeilChangedHandler SensorToDelugeVeilAttached;

    public event ConnectionSensorToDelugeVeilChangedHandler SensorToDelugeVeilDetached;

    public event ConnectionSensorToSensorChangedHanlder SensorToSensorAttached;

    public event ConnectionSensorToSensorChangedHanlder SensorToSensorDetached;

    public event ZoneSensorChanged SensorToZoneAttached;

    public event LocationDescriptionChangedHandler AreaDescriptionChanged;

    public event LocationDescriptionChangedHandler DelugeVeilDescriptionChanged;

    public event ZoneChangedHandler ZoneAdded;

    public event ConnectionZoneToAreaChangedHandler ZoneToAreaAttached;

    public event ConnectionZoneToExternalSensorChangedHandler ZoneToExternalSensorAttached;

    public event ConnectionZoneToExternalSensorChangedHandler ZoneToExternalSensorDetached;

    public event LocationDescriptionChangedHandler ZoneDescriptionChanged;

    public event ZoneChangedHandler ZoneRemoved;

    public event DelugeVeilChangedHandler DelugeVeilAdded;

    public event DelugeVeilChangedHandler DelugeVeilRemoved;

    public event DeviceDescriptionChangedHandler BKUDescriptionChanged;

    public event DeviceDescriptionChangedHandler KLDescriptionChanged;

    public event DeviceDescriptionChangedHandler SensorDescriptionChanged;

    public event DeviceDescriptionChangedHandler SensorExternalOuputZoneNumberChanged;

    public event LocationValueChangedHandler AreaNumberStartsChanged;

    public event LocationValueChangedHandler ZoneReductionDelayChanged;

    public event LocationValueChangedHandler ZoneExtinguishmentDelayChanged;

    /// <summary>
    /// Name and description change info and raise an event, but they leave Version unchanged.
    /// </summary>
    public void SetName(string name)
    {
        info.Name = name;
        Dispatcher?.Invoke(delegate
        {
            this.NameChanged?.Invoke(name);
        });
    }

    public void SetDescription(string description)
    {
        info.Description = description;
        Dispatcher?.Invoke(delegate
        {
            this.DescriptionChanged?.Invoke(description);
        });
    }

    /// <summary>
    /// Stores the address in info without a Version change or an event.
    /// </summary>
    public void SetDeviceAddress(byte deviceAddress)
    {
        info.DeviceAddress = deviceAddress;
    }

    /// <summary>
    /// Null becomes an empty string, and text longer than Setting.DescriptionLenght is cut to that
    /// length; with a limit of 20, a 25-character text keeps its first 20 characters. The event
    /// gets the trimmed text and is raised before area.Description is assigned. The method returns
    /// the stored value.
    /// </summary>
    public string SetAreaDescription(int areaNumber, string description)
    {
        if (description == null)
        {
            description = string.Empty;
        }

        Area area = GetSourceArea(areaNumber);
        if (description.Length > Setting.DescriptionLenght)
        {
            description = description.Substring(0, Setting.DescriptionLenght);
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.AreaDescriptionChanged?.Invoke(areaNumber, description);
        });
        return area.Description = description;
    }

    /// <summary>
    /// Same steps as SetAreaDescription: null becomes empty, the text is trimmed to
    /// Setting.DescriptionLenght, and the event is raised before zone.Description is assigned.
    /// </summary>
    public string SetZoneDescription(int zoneNumber, string description)
    {
        if (description == null)
        {
            description = string.Empty;
        }

        Zone zone = GetSourceZone(zoneNumber);
        if (description.Length > Setting.DescriptionLenght)
        {
            description = description.Substring(0, Setting.DescriptionLenght);
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.ZoneDescriptionChanged?.Invoke(zoneNumber, description);
        });
        return zone.Description = description;
    }

    public string SetDelugeVeilDescription(int delugeVeilNumber, string description)
    {
        if (description == null)
        {
            description = string.Empty;
        }

        DelugeVeil sourceDelugeVeil = GetSourceDelugeVeil(delugeVeilNumber);
        if (description.Length > Setting.DescriptionLenght)
        {
            description = description.Substring(0, Setting.DescriptionLenght);
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.DelugeVeilDescriptionChanged?.Invoke(delugeVeilNumber, description);
        });
        return sourceDelugeVeil.Description = description;
    }

    /// <summary>
    /// Follows the same null and length rules. For devices the event carries the address instead of
    /// a number.
    /// </summary>
    public string SetBKUDescription(DeviceAddress address, string description)
    {
        if (description == null)
        {
            description = string.Empty;
        }

        BKU sourceBKU = GetSourceBKU(address);
        if (description.Length > Setting.DescriptionLenght)
        {
            description = description.Substring(0, Setting.DescriptionLenght);
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.BKUDescriptionChanged?.Invoke(address, description);
        });
        return sourceBKU.Description = description;
    }

    public string SetKLDescription(DeviceAddress address, string description)
    {
        if (description == null)
        {
            description = string.Empty;
        }

        KL sourceKL = GetSourceKL(address);
        if (description.Length > Setting.DescriptionLenght)
        {
            description = description.Substring(0, Setting.DescriptionLenght);
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.KLDescriptionChanged?.Invoke(address, description);
        });
        return sourceKL.Description = description;
    }

    public string SetSensorDescription(DeviceAddress address, string description)
    {
        if (description == null)
        {
            description = string.Empty;
        }

        Sensor sourceSensor = GetSourceSensor(address);
        if (description.Length > Setting.DescriptionLenght)
        {
            description = description.Substring(0, Setting.DescriptionLenght);
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.SensorDescriptionChanged?.Invoke(address, description);
        });
        return sourceSensor.Description = description;
    }

    /// <summary>
    /// These four sensor setters store the value as given, with no range check and no event, though
    /// Version still rises.
    /// </summary>
    public int SetSensorExternalOuputZoneNumber(DeviceAddress address, int zonenumber)
    {
        Sensor sourceSensor = GetSourceSensor(address);
        info.Version++;
        return sourceSensor.ExternalOuputZoneNumber = zonenumber;
    }

    public int SetSensorExternalInputDelayReductionTime(DeviceAddress address, byte reductionTime)
    {
        Sensor sourceSensor = GetSourceSensor(address);
        info.Version++;
        return sourceSensor.ExternalInputDelayReductionTime = reductionTime;
    }

    public int SetSensorExternalInputZoneNumber(DeviceAddress address, int zonenumber)
    {
        Sensor sourceSensor = GetSourceSensor(address);
        info.Version++;
        return sourceSensor.ExternalInputZoneNumber = zonenumber;
    }

    public int SetSensorExternalOuputDelay(DeviceAddress address, int delay)
    {
        Sensor sourceSensor = GetSourceSensor(address);
        info.Version++;
        return sourceSensor.ExternalOuputDelay = delay;
    }

    /// <summary>
    /// Values below NumberStarts.From are raised to From. The event receives the adjusted value,
    /// and the area is updated after the event.
    /// </summary>
    public int SetAreaNumberStarts(int areaNumber, int numberStarts)
    {
        Area sourceArea = GetSourceArea(areaNumber);
        if (numberStarts > Setting.AreaSettings.NumberStarts.To)
        {
            numberStarts = Setting.AreaSettings.NumberStarts.From;
        }
        else if (numberStarts < Setting.AreaSettings.NumberStarts.From)
        {
            numberStarts = Setting.AreaSettings.NumberStarts.From;
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.AreaNumberStartsChanged?.Invoke(areaNumber, numberStarts);
        });
        return sourceArea.NumberStarts = numberStarts;
    }

    /// <summary>
    /// Values below ExtinguishmentDelay.From are raised to From. The zone is assigned after the
    /// event, which already carries the adjusted value.
    /// </summary>
    public int SetZoneExtinguishmentDelay(int zoneNumber, int extinguishmentDelay)
    {
        Zone sourceZone = GetSourceZone(zoneNumber);
        if (extinguishmentDelay > Setting.ZoneSettings.ExtinguishmentDelay.To)
        {
            extinguishmentDelay = Setting.ZoneSettings.ExtinguishmentDelay.From;
        }
        else if (extinguishmentDelay < Setting.ZoneSettings.ExtinguishmentDelay.From)
        {
            extinguishmentDelay = Setting.ZoneSettings.ExtinguishmentDelay.From;
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.ZoneExtinguishmentDelayChanged?.Invoke(zoneNumber, extinguishmentDelay);
        });
        return sourceZone.ExtinguishmentDelay = extinguishmentDelay;
    }

    /// <summary>
    /// Works like SetZoneExtinguishmentDelay, but uses the ReductionDelay range.
    /// </summary>
    public int SetZoneReductionDelay(int zoneNumber, int reductionDelay)
    {
        Zone sourceZone = GetSourceZone(zoneNumber);
        if (reductionDelay > Setting.ZoneSettings.ReductionDelay.To)
        {
            reductionDelay = Setting.ZoneSettings.ReductionDelay.From;
        }
        else if (reductionDelay < Setting.ZoneSettings.ReductionDelay.From)
        {
            reductionDelay = Setting.ZoneSettings.ReductionDelay.From;
        }

        info.Version++;
        Dispatcher?.Invoke(delegate
        {
            this.ZoneReductionDelayChanged?.Invoke(zoneNumber, reductionDelay);
        });
        return sourceZone.ReductionDelay = reductionDelay;
    }

    /// <summary>
    /// Applies one adjusted delay to every zone. Version rises once per zone, so with three zones
    /// it grows by 3, and one event is raised per zone.
    /// </summary>
    public int SetZoneReductionDelay(int reductionDelay)
    {
        if (reductionDelay > Setting.ZoneSettings.ReductionDelay.To)
        {
            reductionDelay = Setting.ZoneSettings.ReductionDelay.From;
        }
        else if (reductionDelay < Setting.ZoneSettings.ReductionDelay.From)
        {
            reductionDelay = Setting.ZoneSettings.ReductionDelay.From;
        }

        foreach (Zone zone in zones.Values)
        {
            info.Version++;
            zone.ReductionDelay = reductionDelay;
            Dispatcher?.Invoke(delegate
            {
                this.ZoneReductionDelayChanged?.Invoke(zone.Number, reductionDelay);
            });
        }

        return reductionDelay;
    }

    /// <summary>
    /// Casts the type id to DeviceType and returns true only for MK_VIK, MK_VIK_S and IPT_A.
    /// </summary>
    public bool IsSensorWithoutExtinguishing(ISensor sensor)
    {
        return (DeviceType)sensor.Type.Id switch
        {
            DeviceType.MK_VIK => true,
            DeviceType.MK_VIK_S => true,
            DeviceType.IPT_A => true,
            _ => false,
        };
    }

    /// <summary>
    /// Handler signatures for the events above. Connection handlers pass the owning side first:
    /// master sensor before slave, deluge veil before its sensor, zone before its deluge veil, and
    /// external sensor before its zone.
    /// </summary>
    public delegate void AreaChangedHandler(IArea area);

    public delegate void BKUChangedHandler(IBKU bku);

    public delegate void ConnectionSensorToDelugeVeilChangedHandler(IDelugeVeil delugeVeil, ISensor sensor);

    public delegate void ConnectionSensorToSensorChangedHanlder(ISensor mSensor, ISensor sSensor);

    public delegate void ConnectionZoneToAreaChangedHandler(IArea oldArea, IArea newArea, IZone zone);

    public delegate void ConnectionZoneToDelugeVeilChangedHandler(IZone zone, IDelugeVeil delugeVeil);

    public delegate void ConnectionZoneToExternalSensorChangedHandler(ISensor mcSensor, IZone zone);

    public delegate void DelugeVeilChangedHandler(IDelugeVeil delugeVeil);

    public delegate void DeviceDescriptionChangedHandler(DeviceAddress address, string description);

    public delegate void KLChangedHandler(IKL kl);

    public delegate void LocationDescriptionChangedHandler(int number, string description);

    public delegate void LocationValueChangedHandler(int number, int value);

    public delegate void SensorChangedHandler(ISensor sensor);

    public delegate void TextValueChanged(string text);

    public delegate void ZoneChangedHandler(IZone zone);

    public delegate void ZoneSensorChanged(IZone oldZone, IZone newZone, ISensor sensor);
}
