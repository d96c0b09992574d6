/*
 * Drives two HUD animations for pickups made by the local avatar: a pulse of the health cross
 * image and a stack of short text messages. Each FrameUpdate first runs updatePickups, which
 * compares the game state's pickupEffect table with the copy of ids held in handles. For each
 * newly added effect whose pickuper is the local avatar, it queues a MessageInfo and, for health,
 * starts the cross pulse. UpdateHealthCross then steps the cross through Expand, Wait and Shrink.
 * UpdateMessages moves queued messages into slots, shifting older ones to the next slot and fading
 * each through Emerge, Wait and Fade.
 */
using System;
using System.Collections.Generic;
using ES;
using Common.Game;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.Managers.Game
{
	public partial class PickupsAnimationManager : Manager
	{
		/// <summary>
		/// The timers below add Time.deltaTime each frame, so the durations they are compared with
		/// are in seconds; imageMaxScale is the cross's peak scale.
		/// </summary>
		public float imageExpandTime = 0.25f;
		public float imageShrinkTime = 0.25f;
		public float imageKeepExpandedTime = 0.25f;
		public float imageMaxScale = 1.4f;
		public float messageEmergeTime = 0.25f;
		public float messageKeepOpaqueTime = 1f;
		public float messageFadeTime = 0.25f;
		public float messageMoveTime = 0.25f;

		private Image healthImage;
		
		/// <summary>
		/// One on-screen message line. Because it is a struct, it is copied out of messages,
		/// changed, and written back.
		/// </summary>
		private struct Message
		{
			public enum State
			{
				Emerge,
				Wait,
				Fade
			}

			public State state;
			public float actionTime;
			public RectTransform rectTransform;
			public Text text;
		}

		/// <summary>
		/// Elapsed time of the current shift of messages between slots.
		/// </summary>
		private float moveTime;
		/// <summary>
		/// Layout read once from the scene: each slot's y position, height and font size. messages
		/// runs parallel to it, with index 0 the newest, and messageCount counts the active leading
		/// entries.
		/// </summary>
		private MessageSlot[] messageSlots;
		private Message[] messages;
		private int messageCount;
		/// <summary>
		/// True while messages slide to the next slot; no new message spawns until it clears.
		/// </summary>
		private bool moveMessages;
		private struct MessageInfo
		{
			public DropType type;
			public uint amount;
		}
		/// <summary>
		/// Pickups found in a frame wait here; at most one of them becomes a visible message per
		/// frame.
		/// </summary>
		private Queue<MessageInfo> queuedMessages = new Queue<MessageInfo>();

		private struct MessageSlot
		{
			public float position;
			public float size;
			public int fontSize;
		}

		private enum HealAnimationState
		{
			Idle,
			Expand,
			Wait,
			Shrink
		}
		private HealAnimationState healAnimationState;
		/// <summary>
		/// Shared timer of the cross pulse, reset to 0 at each state change.
		/// </summary>
		private float actionTime;
		/// <summary>
		/// The original cross color, captured in the constructor and restored when the pulse ends.
		/// </summary>
		private Color crossColor;

		/// <summary>
		/// handles keeps this manager's copy of the pickupEffect ids, the baseline that each
		/// frame's comparison runs against. TakeFirstAidKitHandle carries no data, so its table
		/// holds only ids.
		/// </summary>
		private Handles handles = new Handles();
		private Action updatePickups;

		private class Handles : TableSet<Handles>
		{
			public Table<TakeFirstAidKitHandle> takeFirstAidKit;
		}

		private struct TakeFirstAidKitHandle : IComponent
		{
		}

		public PickupsAnimationManager(GameMatch gameMatch, QueryExecutor queryExecutor)
			: base(gameMatch)
		{
			name = "PickupsAnimationManager";

			MakeProcessorUpdatePickups(queryExecutor);

			// Both HUD lookups run once here; later code expects the image, the message group and
			// their Text components to exist.
			healthImage = GuiManager.GuiCanvas.transform.Find("HealthWindow/HealthImage").GetComponent<Image>();
			crossColor = healthImage.color;

			Transform messagesGroup = GuiManager.GuiCanvas.transform.Find("PickupsMessages*");
			// There is one slot and one message per child of the message group, so the child count
			// caps how many messages can be visible.
			int slots = messagesGroup.childCount;
			messageSlots = new MessageSlot[slots];
			messages = new Message[slots];
			for (int i = 0; i < slots; i++)
			{
				messages[i].rectTransform = messagesGroup.GetChild(i) as RectTransform;
				messages[i].text = messages[i].rectTransform.GetComponent<Text>();
				messageSlots[i].position = messages[i].rectTransform.localPosition.y;
				messageSlots[i].size = messages[i].rectTransform.rect.height;
				messageSlots[i].fontSize = messages[i].text.fontSize;
				// Children start hidden; each one is shown when a message spawns into it.
				messages[i].rectTransform.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Builds updatePickups around a query prepared once, over the comparer's added table and
		/// the game state's pickupEffect table; queuedMessages is passed to Exec as explicit state.
		/// </summary>
		void MakeProcessorUpdatePickups(QueryExecutor queryExecutor)
		{
			var query = new Query()
				.Join<CompareTables>().Components<CompareComponent>((ts) => ts.added)
				.Join<GameStateTables>().Components<PickupEffect>((ts) => ts.pickupEffect)
					.Prepare(queryExecutor);

			updatePickups = () =>
			{
				GameState gameState = GameMatch.instance.gamestate;

				// Compares the current pickupEffect table with the ids held in handles, which
				// fills the comparer's added and deleted tables.
				gameState.comparer.Compare(handles.takeFirstAidKit, gameState.tables.pickupEffect, false);
				if (!gameState.comparer.tables.added.Empty())
				{
					// Adjusts the pulse timer before the loop may set Expand. In Wait the timer
					// restarts from 0; in Shrink it is mirrored to 1 - actionTime, so 0.1 becomes
					// 0.9. If the loop finds no health pickup, the current state continues with
					// the new timer.
					switch (healAnimationState)
					{
						case HealAnimationState.Wait:
							actionTime = 0f;
							break;
						case HealAnimationState.Shrink:
							actionTime = 1f - actionTime;
							break;
					}
					query.Exec(queuedMessages, gameState.comparer.tables, gameState.tables,
						(Queue<MessageInfo> queuedMessages_,
							ulong addedId, ref CompareComponent compareComponent,
							ulong takePickupId, ref PickupEffect takeFirstAidKit) =>
							{
								// Only pickups by the local avatar produce a message; ammo pickups
								// queue text without touching the cross.
								if (takeFirstAidKit.pickuper == GameMatch.instance.localAvatarID)
								{
									queuedMessages_.Enqueue(new MessageInfo
									{
										type = takeFirstAidKit.type,
										amount = takeFirstAidKit.amount
									});

									if (takeFirstAidKit.type == DropType.Health)
									{
										healAnimationState = HealAnimationState.Expand;
									}
								}
							});

					// Copies the current ids into handles so the next frame compares against this
					// one, after both additions and deletions; when there are neither, the
					// baseline is already current.
					handles.takeFirstAidKit.CopyId(gameState.tables.pickupEffect);
				}
				else if (!gameState.comparer.tables.deleted.Empty())
				{
					handles.takeFirstAidKit.CopyId(gameState.tables.pickupEffect);
				}
			};
		}

		/// <summary>
		/// Detection runs first, so a pickup found this frame starts animating in the same frame.
		/// </summary>
		public override void FrameUpdate()
		{
			updatePickups();
			UpdateHealthCross();
			UpdateMessages();
		}

		void UpdateMessages()
		{
			#region Message spawn
			// Spawns at most one message, and only when one is queued, no shift is running and a
			// slot is free.
			if (queuedMessages.Count > 0 && !moveMessages && messageCount < messageSlots.Length)
			{
				Message msg;

				// Reuses the last array entry's objects and moves the others one index higher.
				// With entries [A, B, C] and one active message, msg takes C and the array becomes
				// [A, A, B]; writing msg at index 0 then gives [C, A, B].
				if (messageCount > 0)
				{
					msg = messages[messages.Length - 1];

					moveMessages = true;

					for (int i = messages.Length - 1; i > 0; i--)
						messages[i] = messages[i - 1];
				}
				else
				{
					msg = messages[0];
				}

				var messageInfo = queuedMessages.Dequeue();

				// Only Health and Ammo set text; any other drop type keeps the entry's previous
				// text.
				switch (messageInfo.type)
				{
					case DropType.Health:
						msg.text.text = LocalizationManager.instance.GetLocalizedValue("health") + " + " + messageInfo.amount;
						break;
					case DropType.Ammo:
						msg.text.text = LocalizationManager.instance.GetLocalizedValue("ammo") + " + " + messageInfo.amount;
						break;
				}

				// The new message starts transparent, at slot 0's position, height and font size.
				msg.text.color = new Color(msg.text.color.r, msg.text.color.g, msg.text.color.b, 0);
				msg.text.fontSize = messageSlots[0].fontSize;

				msg.state = Message.State.Emerge;

				msg.rectTransform.localPosition = new Vector3(msg.rectTransform.localPosition.x, messageSlots[0].position, msg.rectTransform.localPosition.z);
				msg.rectTransform.sizeDelta = new Vector2(msg.rectTransform.rect.width, messageSlots[0].size);

				msg.actionTime = 0f;

				msg.rectTransform.gameObject.SetActive(true);

				messages[0] = msg;
				messageCount++;
			}
			#endregion

			#region Messages processing
			// t is the shift progress, and it is 1 when no shift runs. With messageMoveTime 0.25
			// and moveTime 0.1, t is 0.4. Once moveTime reaches the duration it resets to 0 and t
			// stays 1, which ends the shift below.
			float t = 1f;
			if (moveMessages)
			{
				moveTime += Time.deltaTime;
				if (moveTime < messageMoveTime)
				{
					t = moveTime / messageMoveTime;
				}
				else
				{
					moveTime = 0f;
				}
			}

			for (int i = 0; i < messageCount; i++)
			{
				var m = messages[i];

				// Older entries age faster: the entry at index 2 advances by three times
				// deltaTime.
				m.actionTime += Time.deltaTime * (1 + i);
				switch (m.state)
				{
					// Emerge raises alpha from 0 to 1 over messageEmergeTime, then sets it to
					// exactly 1.
					case Message.State.Emerge:
						if (m.actionTime >= messageEmergeTime)
						{
							m.state = Message.State.Wait;
							m.actionTime = 0f;
							m.text.color = new Color(m.text.color.r, m.text.color.g, m.text.color.b, 1f);
						}
						else
						{
							m.text.color = new Color(m.text.color.r, m.text.color.g, m.text.color.b, m.actionTime / messageEmergeTime);
						}
						break;
					case Message.State.Wait:
						if (m.actionTime >= messageKeepOpaqueTime)
						{
							m.actionTime = 0f;
							m.state = Message.State.Fade;
						}
						break;
					case Message.State.Fade:
						// Fade lowers alpha back to 0 over messageEmergeTime, then hides the
						// object and decrements messageCount.
						if (m.actionTime >= messageEmergeTime)
						{
							m.rectTransform.gameObject.SetActive(false);
							messageCount--;
						}
						else
						{
							m.text.color = new Color(m.text.color.r, m.text.color.g, m.text.color.b, 1f - (m.actionTime / messageEmergeTime));
						}
						break;
				}

				// Index 0 stays in slot 0. Each later entry slides from the layout of slot i - 1
				// to that of slot i as t goes from 0 to 1, and sits halfway at t 0.5.
				if (i > 0)
				{
					if (moveMessages)
					{
						float pos = Mathf.Lerp(messageSlots[i - 1].position, messageSlots[i].position, t);
						float size = Mathf.Lerp(messageSlots[i - 1].size, messageSlots[i].size, t);

						m.rectTransform.localPosition = new Vector3(m.rectTransform.localPosition.x, pos, m.rectTransform.localPosition.z);
						m.rectTransform.sizeDelta = new Vector2(m.rectTransform.rect.width, size);
						// The font size is interpolated and rounded to a whole size.
						m.text.fontSize = Mathf.RoundToInt(Mathf.Lerp(messageSlots[i - 1].fontSize, messageSlots[i].fontSize, t));
					}
				}

				messages[i] = m;
			}

			// Clears the shift once t reaches 1, which lets the next message spawn.
			moveMessages &= t < 1f;
			#endregion
		}

		void UpdateHealthCross()
		{
			switch (healAnimationState)
			{
				// Expand grows the cross from scale 1 to imageMaxScale and tints it from
				// crossColor to red over imageExpandTime. With 0.25 and 1.4, after 0.125 s t is
				// 0.5 and the scale is 1.2. On completion it snaps to the end values.
				case HealAnimationState.Expand:
					actionTime += Time.deltaTime;
					if (actionTime >= imageExpandTime)
					{
						healthImage.transform.localScale = new Vector3(imageMaxScale, imageMaxScale);
						healthImage.color = Color.red;

						actionTime = 0f;
						healAnimationState = HealAnimationState.Wait;
					}
					else
					{
						float t = actionTime / imageExpandTime;
						float val = Mathf.Lerp(1f, imageMaxScale, t);
						healthImage.transform.localScale = new Vector3(val, val);

						healthImage.color = Color.Lerp(crossColor, Color.red, t);
					}
					break;
				// Wait holds the enlarged red cross for imageKeepExpandedTime.
				case HealAnimationState.Wait:
					actionTime += Time.deltaTime;
					if (actionTime >= imageKeepExpandedTime)
					{
						actionTime = 0f;
						healAnimationState = HealAnimationState.Shrink;
					}
					break;
				// Shrink runs until actionTime reaches imageKeepExpandedTime, interpolating back
				// by actionTime / imageExpandTime. It then restores scale 1 and crossColor and
				// returns to Idle, where nothing is done.
				case HealAnimationState.Shrink:
					actionTime += Time.deltaTime;
					if (actionTime >= imageKeepExpandedTime)
					{
						healthImage.transform.localScale = new Vector3(1f, 1f);
						healthImage.color = crossColor;

						actionTime = 0f;
						healAnimationState = HealAnimationState.Idle;
					}
					else
					{
						float t = actionTime / imageExpandTime;
						float val = Mathf.Lerp(imageMaxScale, 1f, t);
						healthImage.transform.localScale = new Vector3(val, val);

						healthImage.color = Color.Lerp(Color.red, crossColor, t);
					}
					break;
			}
		}
	}
}
