/*
 * Maps each sound category to the AudioMixerGroup its sources output to, looked up once from seven
 * mixers loaded from Resources. Categories with a first- and third-person split hold two
 * subgroups. The rest hold a single group, stored in the FirstPerson slot. Initialize fills a
 * static dictionary, so each getter depends on it having run, and a second run would throw on
 * duplicate keys.
 */
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine;
using GameClient.UI;

namespace GameClient
{
	namespace Audio
	{
		public class MixerGroupManager : IInitializator
		{
			public enum Group
			{
				Shooting,
				Reloading,
				BulletImpact,
				Richochete,
				Jump,
				Steps,
				StepsAftersound,
				HitIndicator,
				ReceiveDamage,
				ZombieDeath,
				ZombieReceiveDamage,
				ZombieQte,
				PlayerDeath,
				PlayerPickups,
				UI,
				GrenadeExplosion,
				SoundEffects,
				Music,
				Master,
			}

			private struct GroupInfo
			{
				public AudioMixerGroup FirstPerson;
				public AudioMixerGroup ThirdPerson;

				/// <summary>
				/// FindMatchingGroups takes a path inside the mixer and the first match is used. No
				/// match gives an empty array and an IndexOutOfRangeException here, and a mixer
				/// missing from Resources gives a NullReferenceException.
				/// </summary>
				public GroupInfo(AudioMixer mixer, string prefix, bool hasThirdPerson = true)
				{
					if (hasThirdPerson)
					{
						// Example: prefix Shooting looks up Shooting/FirstPerson and
						// Shooting/ThirdPerson.
						FirstPerson = mixer.FindMatchingGroups(prefix + "/FirstPerson")[0];
						ThirdPerson = mixer.FindMatchingGroups(prefix + "/ThirdPerson")[0];
					}
					else
					{
						// Without the split, ThirdPerson is null and only the group at the prefix
						// is kept.
						FirstPerson = mixer.FindMatchingGroups(prefix)[0];
						ThirdPerson = null;
					}
				}
			}

			public static MixerGroupManager Instance;

			private static Dictionary<Group, GroupInfo> groups = new Dictionary<Group, GroupInfo>();

			public MixerGroupManager()
			{
				Instance = this;
				SingletonManager.AddInitializator(this);
			}

			public void Initialize()
			{
				AudioMixer mainMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/Main");
				AudioMixer uiMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/SoundEffects");
				AudioMixer weaponMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/WeaponMixer");
				AudioMixer movMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/MovementsMixer");
				AudioMixer hudMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/HUDMixer");
				AudioMixer zombieMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/ZombieMixer");
				AudioMixer playerMixer = UnityEngine.Resources.Load<AudioMixer>("Audio/PlayerMixer");

				groups.Add(Group.Shooting, new GroupInfo(weaponMixer, "Shooting"));
				groups.Add(Group.Reloading, new GroupInfo(weaponMixer, "Reloading", false));
				groups.Add(Group.BulletImpact, new GroupInfo(weaponMixer, "BulletImpact", false));
				// The mixer path is spelled Ricochete, unlike the enum member.
				groups.Add(Group.Richochete, new GroupInfo(weaponMixer, "Ricochete", false));
				groups.Add(Group.GrenadeExplosion, new GroupInfo(weaponMixer, "GrenadeExplosion", false));

				groups.Add(Group.Jump, new GroupInfo(movMixer, "Jump"));
				groups.Add(Group.Steps, new GroupInfo(movMixer, "Steps"));
				groups.Add(Group.StepsAftersound, new GroupInfo(movMixer, "StepsAftersound"));

				groups.Add(Group.HitIndicator, new GroupInfo(hudMixer, "HitIndicator", false));
				groups.Add(Group.ReceiveDamage, new GroupInfo(hudMixer, "ReceiveDamage", false));

				// Death and ReceiveDamage appear in more than one mixer; the mixer passed in
				// decides which group is found.
				groups.Add(Group.ZombieDeath, new GroupInfo(zombieMixer, "Death", false));
				groups.Add(Group.ZombieReceiveDamage, new GroupInfo(zombieMixer, "ReceiveDamage", false));
				groups.Add(Group.ZombieQte, new GroupInfo(zombieMixer, "Qte", false));

				groups.Add(Group.PlayerDeath, new GroupInfo(playerMixer, "Death"));
				groups.Add(Group.PlayerPickups, new GroupInfo(playerMixer, "Pickups"));

				groups.Add(Group.UI, new GroupInfo(uiMixer, "UI", false));
				groups.Add(Group.SoundEffects, new GroupInfo(mainMixer, "SoundEffects", false));
				groups.Add(Group.Music, new GroupInfo(mainMixer, "Music", false));
				groups.Add(Group.Master, new GroupInfo(mainMixer, "Master", false));
				
				MainCanvas.AddProgress(0.01f);
			}

			/// <summary>
			/// A value not added in Initialize would throw KeyNotFoundException; every enum member
			/// is added there.
			/// </summary>
			public static AudioMixerGroup GetFirstPersonGroup(Group group)
			{
				return groups[group].FirstPerson;
			}

			/// <summary>
			/// Null for groups registered without the first- and third-person split.
			/// </summary>
			public static AudioMixerGroup GetThirdPersonGroup(Group group)
			{
				return groups[group].ThirdPerson;
			}

			/// <summary>
			/// Returns the same group as GetFirstPersonGroup, which for single groups is their only
			/// group.
			/// </summary>
			public static AudioMixerGroup GetGroup(Group group)
			{
				return groups[group].FirstPerson;
			}
		}
	}
}
