// Stand-in for the game's custom level asset and its saved form (TABSCampaignLevelAsset, TABSLayoutUnit, CampaignLevel), written from the plug-in's calls.
using System;
using System.Linq;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Landfall.TABS.Workshop
{
    // A custom level as the game holds it: Red's and Blue's layouts, scene settings, where it lives on disk.
    public partial class TABSCampaignLevelAsset
    {
        public DatabaseEntity Entity { get; }

        public string FilePath;
        public string IconPath;
        public string BattleDescription;
        public TABSSceneSettings SceneSettings;
        public TABSLayoutUnit[] RedUnits = new TABSLayoutUnit[0];
        public TABSLayoutUnit[] BlueUnits = new TABSLayoutUnit[0];

        public TABSCampaignLevelAsset(DatabaseID guid, string name)
        {
            Entity = new DatabaseEntity(guid, name);
        }

        // The saved form; a null iconPath keeps the asset's own icon path.
        public CampaignLevel SerializeCampaignLevel(string iconPath)
        {
            return new CampaignLevel
            {
                Guid = Entity.GUID,
                Name = Entity.Name,
                IconPath = iconPath ?? IconPath,
                BattleDescription = BattleDescription,
                SceneSettings = SceneSettings,
                RedUnits = RedUnits.Select(CampaignLevel.UnitEntry.From).ToArray(),
                BlueUnits = BlueUnits.Select(CampaignLevel.UnitEntry.From).ToArray()
            };
        }

        public static TABSCampaignLevelAsset DeserializeCampaignLevel(CampaignLevel level, string filePath, LandfallContentDatabase landfallContentDatabase, UserContentDatabase userContentDatabase)
        {
            return new TABSCampaignLevelAsset(level.Guid, level.Name)
            {
                FilePath = filePath,
                IconPath = level.IconPath,
                BattleDescription = level.BattleDescription,
                SceneSettings = level.SceneSettings,
                RedUnits = (level.RedUnits ?? new CampaignLevel.UnitEntry[0]).Select(u => u.ToLayoutUnit(landfallContentDatabase, userContentDatabase)).ToArray(),
                BlueUnits = (level.BlueUnits ?? new CampaignLevel.UnitEntry[0]).Select(u => u.ToLayoutUnit(landfallContentDatabase, userContentDatabase)).ToArray()
            };
        }

        // One placed unit of a layout.
        public partial class TABSLayoutUnit
        {
            public UnitBlueprint m_unitBlueprint;
            public Vector3 m_position;
            public float Rotation;
            public bool CampaignUnit;
            public RuntimeReference RuntimeReference;
            public SerializedRuntimeReference SerializedRuntimeReference;

            // Turns the saved reference into the runtime one.
            public void DeserializeRuntimeReference()
            {
                RuntimeReference = SerializedRuntimeReference == null ? null : new RuntimeReference(Guid.Parse(SerializedRuntimeReference.m_guid));
            }
        }
    }

    // A custom level as its file holds it.
    [Serializable]
    public partial class CampaignLevel
    {
        public DatabaseID Guid;
        public string Name;
        public string IconPath;
        public string BattleDescription;
        public TABSSceneSettings SceneSettings;
        public UnitEntry[] RedUnits;
        public UnitEntry[] BlueUnits;

        [Serializable]
        public class UnitEntry
        {
            public DatabaseID Blueprint;
            public Vector3 Position;
            public float Rotation;
            public bool CampaignUnit;
            public string RuntimeReference;

            public static UnitEntry From(TABSCampaignLevelAsset.TABSLayoutUnit unit)
            {
                return new UnitEntry
                {
                    Blueprint = unit.m_unitBlueprint != null ? unit.m_unitBlueprint.Entity.GUID : default(DatabaseID),
                    Position = unit.m_position,
                    Rotation = unit.Rotation,
                    CampaignUnit = unit.CampaignUnit,
                    RuntimeReference = unit.RuntimeReference?.Guid.ToString()
                };
            }

            public TABSCampaignLevelAsset.TABSLayoutUnit ToLayoutUnit(LandfallContentDatabase landfallContentDatabase, UserContentDatabase userContentDatabase)
            {
                var unit = new TABSCampaignLevelAsset.TABSLayoutUnit
                {
                    m_unitBlueprint = landfallContentDatabase?.GetUnitBlueprint(Blueprint) ?? userContentDatabase?.GetUnitBlueprint(Blueprint),
                    m_position = Position,
                    Rotation = Rotation,
                    CampaignUnit = CampaignUnit
                };
                if (!string.IsNullOrEmpty(RuntimeReference))
                {
                    unit.SerializedRuntimeReference = new SerializedRuntimeReference(new ReferenceType<Unit>(RuntimeReference));
                    unit.DeserializeRuntimeReference();
                }
                return unit;
            }
        }
    }
}
