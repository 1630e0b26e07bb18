using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;

namespace LORRIVEX
{
	using RenderMode = LORRIVEXInstanceInfo.RenderMode;
	using BodyType = LORRIVEXInstanceInfo.BodyType;

	// First-person controller that uses LORRIVEX handles instead of Transform objects.
	public class PlayerController : MonoBehaviour, IWorldSerializationParticipant
	{
		/// <summary>
		/// Key under which this object registers its save and load callbacks with the
		/// WorldSerializer.
		/// </summary>
		private const string WorldSerializationSectionId = "player.state";
		/// <summary>
		/// Handle to possess the next time the component is enabled. Possess and a world load set
		/// it, OnHandleDeleted clears it when that handle goes away, and save writes it as the
		/// possessed handle.
		/// </summary>
		private Handle possessOnEnable = Handle.Null;

		[Header("Target")]
		[Header("Camera (FPS view)")]
		[SerializeField] private Vector3 headOffset = new Vector3(0f, 1.7f, 0f);
		/// <summary>
		/// Awake copies the serialized starting value into _maxHealth, and health goes back to that
		/// value when a knockout ends or is stopped.
		/// </summary>
		[SerializeField, Range(0, 5)] private int health = 5;

		[Header("Input")]
		[SerializeField] private float mouseSensitivity = 0.10f;
		[SerializeField] private float walkSpeed = 15f;
		[SerializeField] private float runSpeed = 20f;
		[SerializeField] private float crouchSpeed = 7.5f;
		[SerializeField] private float minPitch = -85f;
		[SerializeField] private float maxPitch = 85f;
		/// <summary>
		/// Hold time, in unscaled seconds, after which both interact and the command-lock secondary
		/// press count as long presses; negative values act as zero.
		/// </summary>
		[SerializeField] private float longPressDuration = 0.30f;
		[SerializeField] private float reachDistance = 2.2f;
		[Min(0f)]
		[SerializeField] private float jumpHeight = 0.30f;
		[Min(0f)]
		[SerializeField] private float jumpInterval = 0.2f;
		/// <summary>
		/// Created in Awake. While any reason is held, PossessedMovementSpeed returns walkSpeed
		/// even if sprint is held.
		/// </summary>
		public BoolLimitGroup<SlowPlayerReasons> preventSprinting { get; private set; }

		/// <summary>
		/// Resolves through World.playerController, so it returns null whenever no player
		/// controller is registered there.
		/// </summary>
		public static HandService hand => World.playerController != null ? World.playerController.handService : null;
		[Header("Possession")]
		[SerializeField] private Faction faction = Faction.PLAYER;

		[Header("Audio")]
		[SerializeField] private AudioGroup jumpAudioGroup;

		[Header("Tools")]
		[SerializeField] private List<Tool> tools = new List<Tool>();
		[SerializeField] private HeadpatTool headpatTool;
		[SerializeField] private HandService handService;

		[Header("Map")]
		[SerializeField] private BuildPartManager buildPartManager;

		[Header("Pause Menu")]
		[SerializeField] private PauseMenuBook pauseMenuBookPrefab;

		/// <summary>
		/// The four dizzy curves are sampled at t = elapsed / koDizzyAnimDuration, clamped to 0..1,
		/// so their time axis spans 0 to 1.
		/// </summary>
		[SerializeField] private AnimationCurve koDizzyStrength = AnimationCurve.Linear(0, 0, 1, 1);
		[SerializeField] private AnimationCurve koDizzyRadius = AnimationCurve.Linear(0, 0, 1, 1);
		[SerializeField] private AnimationCurve koDizzySpeed = AnimationCurve.Linear(0, 0, 1, 1);
		[SerializeField] private AnimationCurve koDizzyBlink = AnimationCurve.Linear(0, 0, 1, 1);
		[SerializeField, Min(0f)] private float koDizzyAnimDuration = 8f;
		/// <summary>
		/// Seconds into the knockout before ApplyPassOut runs and koMovie3D starts.
		/// </summary>
		[SerializeField, Min(0f)] private float koMovie3DDelay = 3f;
		[Header("Knocked Out")]
		[SerializeField] private Movie3D koMovie3D;
		/// <summary>
		/// Hours passed to World.dayManager.PassTime when the player passes out.
		/// </summary>
		[SerializeField, Min(0f)] private float passOutHours = 8f;
		/// <summary>
		/// Set by a world load so the next Possess keeps the loaded yaw and pitch instead of taking
		/// them from the main camera; Possess clears it after one use.
		/// </summary>
		private bool _hasLoadedCameraPose;

		/// <summary>
		/// Static and shared: any change in the set of reasons calls UpdateCursorVisibility, which
		/// locks the cursor when no reason is held and unlocks it otherwise.
		/// </summary>
		public static BoolLimitGroup<ReasonToShowCursor> showCursor { get; } = new BoolLimitGroup<ReasonToShowCursor>(defaultValue: false, onReasonsChanged: UpdateCursorVisibility);
		/// <summary>
		/// No change callback; IsKnockedOut reads the KNOCKED_OUT reason, which the knockout code
		/// adds and removes.
		/// </summary>
		public static BoolLimitGroup<ReasonToDisableAllControls> disableAllControls { get; } = new BoolLimitGroup<ReasonToDisableAllControls>(defaultValue: false, onReasonsChanged: null);
		public InputActionAsset InputActionsAsset => _input?.asset;
		public float MouseSensitivity => mouseSensitivity;
		/// <summary>
		/// True when the selected UI object, or one of its parents, has a TMP_InputField that has
		/// focus; movement, look, jump and hotkeys check this so typing does not drive the player.
		/// </summary>
		public static bool IsTypingInInputField
		{
			get
			{
				GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
				TMP_InputField input = selected != null ? selected.GetComponentInParent<TMP_InputField>() : null;
				return input != null && input.isFocused;
			}
		}
		public float ReachDistance => reachDistance;
		/// <summary>
		/// Null while the index is -1 or outside the list, so callers must check for null before
		/// use.
		/// </summary>
		public Tool CurrentTool => tools != null && _currentToolIndex >= 0 && _currentToolIndex < tools.Count ? tools[_currentToolIndex] : null;
		public IReadOnlyList<Tool> Tools => tools;
		public HeadpatTool HeadpatTool => headpatTool;
		public Tool ModalTool => _modalTool;
		public Handle PossessedHandle => _possessedHandle;
		public Vector3 CachedInstancePosition => _cachedInstancePosition;
		/// <summary>
		/// Interact events carry true for press and false for release; a short tap sends both in a
		/// row on release.
		/// </summary>
		public event Action<bool> onInteract;
		public event Action<bool> onLongPressInteract;
		public event Action<bool> onLongPressSecondary;
		public event Action onCommandLockClick;
		public event Action<Vector2> onLookPerformed;
		public event Action<Tool, Tool> onToolSelected;
		public event Action<Tool, Tool> onToolScrolled;
		public event Action onPauseMenuOpened;

		private bool allowCyclingTools = true;
		private Handle _possessedHandle = Handle.Null;
		private Vector3 _cachedInstancePosition = Vector3.zero;
		private Vector3 _cachedInstanceForward = Vector3.forward;
		/// <summary>
		/// The manager instance this object is subscribed to, compared against
		/// World.fakeLORRIVEXManager on each Update so a replaced manager is picked up.
		/// </summary>
		private FakeLORRIVEXManager _subscribedFakeLORRIVEXManager;
		/// <summary>
		/// Unit-length world XZ direction built from _moveInput and yaw, or zero when there is no
		/// input or no possession.
		/// </summary>
		private Vector2 _movementDirectionXZ;
		private Vector2 _moveInput;

		/// <summary>
		/// Reports zero while typing or while the pause menu exists, even if the stored direction
		/// is not zero.
		/// </summary>
		public Vector2 MovementDirectionXZ
		{
			get
			{
				if (IsTypingInInputField || IsPauseMenuOpen)
				{
					return Vector2.zero;
				}

				return _movementDirectionXZ;
			}
		}
		private bool _isSprinting;
		private bool _jumpRequested;
		private float _nextJumpTime;
		public bool IsPossessing => !_possessedHandle.isNull;
		public bool IsKnockedOut => disableAllControls.Has(ReasonToDisableAllControls.KNOCKED_OUT);
		private bool IsPauseMenuOpen => _pauseMenuBook != null;
		private bool IsGrabLocked => handService != null && handService.IsGrabLocked;
		/// <summary>
		/// Set from outside through SetCarryingHeavy; while true, speed is crouchSpeed whether or
		/// not sprint is held.
		/// </summary>
		private bool carryingHeavy = false;
		/// <summary>
		/// -1 means no tool is selected.
		/// </summary>
		private int _currentToolIndex = -1;

		/// <summary>
		/// Interact press state: pressed is set on press, triggered once the hold passes
		/// longPressDuration, and dispatched only if onLongPressInteract(true) was actually sent,
		/// so a release sends false only when true was sent.
		/// </summary>
		private bool _interactPressed;
		private bool _longPressTriggered;
		private bool _longPressDispatched;
		private float _interactPressedTime;
		/// <summary>
		/// True while a secondary press is held as a command-lock selection rather than a tool use;
		/// its long-press flag and press time work like the interact ones.
		/// </summary>
		private bool _commandLockSecondaryPending;
		private bool _longPressSecondaryDispatched;
		private float _toolSecondaryPressedTime;

		/// <summary>
		/// Clears flags only and sends no release events; callers that may have dispatched a long
		/// press send onLongPressInteract(false) first.
		/// </summary>
		private void ResetInteractInput()
		{
			_interactPressed = false;
			_longPressTriggered = false;
			_longPressDispatched = false;
		}

		private void ResetSecondaryInput()
		{
			_commandLockSecondaryPending = false;
			_longPressSecondaryDispatched = false;
		}

		/// <summary>
		/// Sends onLongPressSecondary(false) when a long press was dispatched, so listeners do not
		/// stay in the held state, then clears the pending state.
		/// </summary>
		private void CancelCommandLockSecondary()
		{
			if (_commandLockSecondaryPending && _longPressSecondaryDispatched)
			{
				onLongPressSecondary?.Invoke(false);
			}

			ResetSecondaryInput();
		}

		/// <summary>
		/// When set, active and enabled, it takes primary presses ahead of grab and the current
		/// tool, and it suppresses the long-press interact event.
		/// </summary>
		private Tool _modalTool;
		/// <summary>
		/// Camera angles in degrees; pitch stays between minPitch and maxPitch, while yaw is not
		/// wrapped.
		/// </summary>
		private float yaw;
		private float pitch;

		private UserInput _input;

		private Coroutine _knockoutCoroutine;
		private bool _knockoutMovieFinished;
		private int _maxHealth;
		/// <summary>
		/// Non-null for as long as the menu object exists, including while it closes, and
		/// IsPauseMenuOpen treats all of that time as paused.
		/// </summary>
		private PauseMenuBook _pauseMenuBook;

		public void SetAllowCyclingTools(bool allow) => allowCyclingTools = allow;
		/// <summary>
		/// Uses the same 0.02 to 0.2 range as the value loaded from PlayerPrefs.
		/// </summary>
		public void SetMouseSensitivity(float value) => mouseSensitivity = Mathf.Clamp(value, 0.02f, 0.2f);
		public void SetModalTool(Tool tool) => _modalTool = tool;
		/// <summary>
		/// Clears only when the given tool is the current modal tool, so a tool cannot clear a
		/// modal tool that replaced it.
		/// </summary>
		public void ClearModalTool(Tool tool)
		{
			if (_modalTool == tool) _modalTool = null;
		}

		/// <summary>
		/// A null serializer is ignored; the section is registered with 160 and the save and load
		/// coroutines below.
		/// </summary>
		public void RegisterWorldSerialization(WorldSerializer serializer)
		{
			if (serializer == null)
			{
				return;
			}

			serializer.Register(
				WorldSerializationSectionId,
				this,
				160,
				SaveWorldSerialization,
				LoadWorldSerialization);
		}

		public void ClearCarriedStateForWorldLoad()
		{
			handService?.ClearForWorldLoad();
		}

		/// <summary>
		/// Health is clamped at zero; for example, 2 health with 5 damage becomes 0 and starts a
		/// knockout. If health does not change, such as a hit while already at 0, nothing happens.
		/// </summary>
		public void OnDamage(int damageTaken)
		{
			int previousHealth = health;
			health = Mathf.Max(0, health - damageTaken);
			if (health == previousHealth)
			{
				return;
			}

			if (health == 0)
			{
				BeginKnockout();
			}
		}

		/// <summary>
		/// Holds decoded carry slots so none is applied to the HandService until the whole section
		/// has been read and checked.
		/// </summary>
		private struct CarryRestore
		{
			public HandService.WorldCarryKind kind;
			public Handle handle;
			public RigidTransform rigid;
		}

		/// <summary>
		/// Writes, in order: the section magic, the possessed stable index as a ushort
		/// (ushort.MaxValue for none), yaw and pitch as floats, tool count and selected index as
		/// ints, carry slot count as an int, then for each slot a kind byte followed by a ushort
		/// stable index for an instance or an int managed index for a rigid. It finishes at once
		/// despite being a coroutine.
		/// </summary>
		private IEnumerator SaveWorldSerialization(MemoryStream stream)
		{
			if (stream == null || !stream.CanWrite)
			{
				throw new ArgumentException("A writable stream is required.", nameof(stream));
			}

			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
			{
				global::Tools.WriteSerializationMagic(writer, (byte)'P', (byte)'L', (byte)'Y');
				// Saves possessOnEnable, so the handle that will be possessed again is recorded;
				// an invalid or null handle is written as the ushort.MaxValue sentinel.
				writer.Write(World.lorrivex != null && World.lorrivex.IsHandleValid(possessOnEnable) ? possessOnEnable.stableIndex : ushort.MaxValue);
				writer.Write(yaw);
				writer.Write(pitch);

				int toolCount = tools != null ? tools.Count : 0;
				// The saved index is clamped into the list, so with 3 tools and no selection (-1)
				// it saves 0; only an empty list saves -1.
				int selectedToolIndex = toolCount > 0
					? Mathf.Clamp(_currentToolIndex, 0, toolCount - 1)
					: -1;
				writer.Write(toolCount);
				writer.Write(selectedToolIndex);

				int carrySlotCount = handService != null ? handService.WorldCarrySlotCount : 0;
				writer.Write(carrySlotCount);
				for (int i = 0; i < carrySlotCount; i++)
				{
					// Any slot that cannot be read or encoded throws, which aborts the whole
					// section instead of writing a partial record.
					if (!handService.TryGetWorldCarryAssignment(i, out HandService.WorldCarryAssignment assignment))
					{
						throw new InvalidDataException("Player carry slot could not be read.");
					}

					writer.Write((byte)assignment.kind);
					if (assignment.kind == HandService.WorldCarryKind.LORRIVEXInstance)
					{
						if (World.lorrivex == null || !World.lorrivex.IsHandleValid(assignment.handle))
						{
							throw new InvalidDataException("Player carry slot contains an invalid LORRIVEX handle.");
						}
						writer.Write(assignment.handle.stableIndex);
					}
					else if (assignment.kind == HandService.WorldCarryKind.Rigid)
					{
						if (World.rigidTransformManager == null ||
							!World.rigidTransformManager.TryGetManagedIndex(
								assignment.rigid,
								out int managedIndex))
						{
							throw new InvalidDataException("Player carry slot contains an unmanaged rigid.");
						}
						writer.Write(managedIndex);
					}
				}
			}

			yield break;
		}

		/// <summary>
		/// Reads the layout written by SaveWorldSerialization in the same order and throws
		/// InvalidDataException on any mismatch. The possessed handle and camera pose are stored as
		/// soon as they are read; carry slots, tool selection and possession are applied only after
		/// the rest of the section passes its checks.
		/// </summary>
		private IEnumerator LoadWorldSerialization(MemoryStream stream)
		{
			if (stream == null || !stream.CanRead)
			{
				throw new ArgumentException("A readable stream is required.", nameof(stream));
			}

			using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
			{
				global::Tools.ReadSerializationMagic(reader, stream, (byte)'P', (byte)'L', (byte)'Y', "player section");

				ushort possessedHandleIndex = reader.ReadUInt16();
				// ushort.MaxValue is the "nothing possessed" sentinel written by save.
				if (possessedHandleIndex != ushort.MaxValue)
				{
					Handle possessed = new Handle { stableIndex = possessedHandleIndex };
					if (World.lorrivex == null || !World.lorrivex.IsHandleValid(possessed))
					{
						throw new InvalidDataException("Player section contains an invalid possessed LORRIVEX handle.");
					}
					possessOnEnable = possessed;
				}
				else
				{
					possessOnEnable = Handle.Null;
				}

				float savedYaw = reader.ReadSingle();
				float savedPitch = reader.ReadSingle();
				if (float.IsNaN(savedYaw) || float.IsInfinity(savedYaw) ||
					float.IsNaN(savedPitch) || float.IsInfinity(savedPitch))
				{
					throw new InvalidDataException("Player section contains an invalid camera pose.");
				}

				yaw = savedYaw;
				// Yaw is taken as saved, but pitch is clamped again in case minPitch or maxPitch
				// changed since the save.
				pitch = Mathf.Clamp(savedPitch, minPitch, maxPitch);
				_hasLoadedCameraPose = true;

				int savedToolCount = reader.ReadInt32();
				int savedToolIndex = reader.ReadInt32();
				int currentToolCount = tools != null ? tools.Count : 0;
				// The tool count must match the current list exactly; -1 is accepted as "no tool".
				if (savedToolCount != currentToolCount ||
					savedToolIndex < -1 ||
					savedToolIndex >= currentToolCount)
				{
					throw new InvalidDataException("Player tool configuration does not match the saved world.");
				}

				int savedCarrySlotCount = reader.ReadInt32();
				int currentCarrySlotCount = handService != null ? handService.WorldCarrySlotCount : 0;
				// Each slot takes at least one byte, so a count larger than the bytes left is
				// rejected before the restore array is allocated.
				if (savedCarrySlotCount < 0 ||
					savedCarrySlotCount != currentCarrySlotCount ||
					savedCarrySlotCount > stream.Length - stream.Position)
				{
					throw new InvalidDataException("Player carry-slot configuration does not match the saved world.");
				}

				CarryRestore[] carryRestores = new CarryRestore[savedCarrySlotCount];
				for (int i = 0; i < savedCarrySlotCount; i++)
				{
					// Only the three known kinds are accepted; for None, no further bytes are read
					// for the slot.
					HandService.WorldCarryKind kind = (HandService.WorldCarryKind)reader.ReadByte();
					if ((kind != HandService.WorldCarryKind.None &&
						kind != HandService.WorldCarryKind.LORRIVEXInstance &&
						kind != HandService.WorldCarryKind.Rigid))
					{
						throw new InvalidDataException("Player section contains an invalid carry kind.");
					}
					carryRestores[i] = new CarryRestore
					{
						kind = kind,
						handle = Handle.Null
					};

					if (kind == HandService.WorldCarryKind.LORRIVEXInstance)
					{
						ushort carriedIndex = reader.ReadUInt16();
						Handle carried = new Handle { stableIndex = carriedIndex };
						// The sentinel value is rejected here, because a carried instance slot
						// must name a real handle.
						if (carriedIndex == ushort.MaxValue ||
							World.lorrivex == null ||
							!World.lorrivex.IsHandleValid(carried))
						{
							throw new InvalidDataException("Player section contains an invalid carried LORRIVEX handle.");
						}
						carryRestores[i].handle = carried;
					}
					else if (kind == HandService.WorldCarryKind.Rigid)
					{
						int managedIndex = reader.ReadInt32();
						if (World.rigidTransformManager == null ||
							!World.rigidTransformManager.TryGetManagedRigid(
								managedIndex,
								out RigidTransform carriedRigid))
						{
							throw new InvalidDataException("Player section contains an invalid carried rigid.");
						}
						carryRestores[i].rigid = carriedRigid;
					}
				}

				// The section must end exactly where the last slot ends, so extra bytes are an
				// error.
				if (reader.BaseStream.Position != reader.BaseStream.Length)
				{
					throw new InvalidDataException("Player section contains trailing data.");
				}

				// Existing carries are dropped first, then each slot is restored at its own index;
				// a refused slot throws.
				if (handService != null)
				{
					handService.ClearForWorldLoad();
					for (int i = 0; i < carryRestores.Length; i++)
					{
						CarryRestore restore = carryRestores[i];
						HandService.WorldCarryAssignment assignment =
							new HandService.WorldCarryAssignment
							{
								kind = restore.kind,
								handle = restore.handle,
								rigid = restore.rigid
							};
						if (!handService.RestoreWorldCarryAssignment(i, assignment))
						{
							throw new InvalidDataException("Player carry slot could not be restored.");
						}
					}
				}

				// SelectTool ignores an index that is already current; a saved -1 only resets the
				// index.
				if (savedToolIndex >= 0)
				{
					SelectTool(savedToolIndex);
				}
				else
				{
					_currentToolIndex = -1;
				}

				// Possesses at once if the component is active; otherwise OnEnable does it later
				// from possessOnEnable.
				if (isActiveAndEnabled && !possessOnEnable.isNull)
				{
					Possess(possessOnEnable);
				}
			}

			yield break;
		}

		/// <summary>
		/// Disables every tool, then selects the first one, so only tools[0] starts enabled, and it
		/// fires onToolSelected before any listener could have subscribed in OnEnable.
		/// </summary>
		private void Awake()
		{
			// Created here rather than at the field, so PossessedMovementSpeed still checks it for
			// null.
			preventSprinting = new BoolLimitGroup<SlowPlayerReasons>(defaultValue: false, onReasonsChanged: null);
			_maxHealth = health;

			if (tools == null)
			{
				return;
			}

			for (int i = 0; i < tools.Count; i++)
			{
				if (tools[i] != null)
				{
					tools[i].enabled = false;
				}
			}

			if (tools.Count > 0)
			{
				SelectTool(0);
			}
		}

		/// <summary>
		/// Subscribes to handle deletion and layout changes, rebuilds the input object, wires every
		/// action callback, announces the current tool, and possesses any handle that is pending.
		/// </summary>
		private void OnEnable()
		{
			// Subscribe to lorrivex deleted functions
			if (World.lorrivex != null)
			{
				World.lorrivex.onHandleDeleted += OnHandleDeleted;
				World.lorrivex.onLORRIVEXInstanceLayoutChanged += UpdateGlobalPossessedIndex;
			}
			TrySubscribeToFakeLORRIVEXManager();

			// A new UserInput is created on each enable and limited to the current keyboard and
			// mouse, whichever of the two exist.
			_input?.Dispose();
			_input = new UserInput();
			List<InputDevice> devices = new List<InputDevice>(2);
			if (Keyboard.current != null) devices.Add(Keyboard.current);
			if (Mouse.current != null) devices.Add(Mouse.current);
			_input.devices = devices.ToArray();
			// Saved binding overrides and sensitivity are applied before the action map is
			// enabled.
			LoadSavedInputSettings();
			_input.User.Enable();

			_input.User.Move.performed += OnMovePerformed;
			_input.User.Move.canceled += OnMoveCanceled;
			_input.User.Look.performed += OnLookPerformed;
			_input.User.Jump.performed += OnJumpPerformed;
			_input.User.Sprint.performed += OnSprintPerformed;
			_input.User.Sprint.canceled += OnSprintCanceled;
			_input.User.Primary.started += OnToolPrimaryStarted;
			_input.User.Primary.canceled += OnToolPrimaryCanceled;
			_input.User.Interact.started += OnInteractStarted;
			_input.User.Interact.canceled += OnInteractCanceled;
			_input.User.Secondary.started += OnToolSecondaryStarted;
			_input.User.Secondary.canceled += OnToolSecondaryCanceled;
			_input.User.ToolAlt.performed += OnAltToolPerformed;
			_input.User.ScrollTool.performed += OnScrollToolPerformed;
			_input.User.QuickSave.performed += OnQuickSavePerformed;
			_input.User.QuickLoad.performed += OnQuickLoadPerformed;
			_input.User.ToggleIcons.performed += OnHintPerformed;
			_input.User.Pause.performed += OnPausePerformed;

			// Previous is passed as null, so listeners treat the current tool as newly shown.
			onToolSelected?.Invoke(null, CurrentTool);

			if (possessOnEnable != Handle.Null)
			{
				Possess(possessOnEnable);
			}
		}

		/// <summary>
		/// Applies rebinding JSON and mouse sensitivity from PlayerPrefs when present; empty
		/// override strings are skipped, and sensitivity is clamped to 0.02 to 0.2.
		/// </summary>
		private void LoadSavedInputSettings()
		{
			if (PlayerPrefs.HasKey("LORRIVEX.Input.BindingOverrides"))
			{
				string bindingOverrides = PlayerPrefs.GetString("LORRIVEX.Input.BindingOverrides", string.Empty);
				if (!string.IsNullOrEmpty(bindingOverrides))
				{
					_input.asset.LoadBindingOverridesFromJson(bindingOverrides);
				}
			}

			if (PlayerPrefs.HasKey("LORRIVEX.Input.MouseSensitivity"))
			{
				mouseSensitivity = Mathf.Clamp(
					PlayerPrefs.GetFloat("LORRIVEX.Input.MouseSensitivity", mouseSensitivity),
					0.02f,
					0.2f);
			}
		}

		/// <summary>
		/// ReadValueAsButton filters out the release phase, so one key press toggles the hint once.
		/// </summary>
		private void OnHintPerformed(InputAction.CallbackContext context)
		{
			if (IsKnockedOut || IsTypingInInputField || !context.ReadValueAsButton())
			{
				return;
			}

			ToggleHint();
		}

		private void ToggleHint()
		{
			LORRIVEXScreenIconsRenderFeature.ToggleVisibility();
		}

		private void OnPausePerformed(InputAction.CallbackContext context)
		{
			if (!context.ReadValueAsButton())
			{
				return;
			}

			TogglePauseMenu();
		}

		/// <summary>
		/// Cases: a menu that is closing is opened again, an open menu is closed and held input is
		/// read again, and with no menu a new one is created from the prefab under the main camera.
		/// A missing prefab or camera only logs a warning.
		/// </summary>
		private void TogglePauseMenu()
		{
			if (_pauseMenuBook != null)
			{
				if (_pauseMenuBook.IsClosing)
				{
					PreparePauseMenuState();
					_pauseMenuBook.Open();
					onPauseMenuOpened?.Invoke();
					return;
				}

				_pauseMenuBook.Close();
				RestorePlayerInputState();
				return;
			}
			if (pauseMenuBookPrefab == null)
			{
				Debug.LogWarning("[PlayerController] Pause menu skipped because no PauseMenuBook prefab is assigned.");
				return;
			}

			Camera camera = Camera.main;
			if (camera == null)
			{
				Debug.LogWarning("[PlayerController] Pause menu skipped because no main camera is available.");
				return;
			}

			// Parented to the main camera without keeping world position, so the menu sits in
			// camera space.
			_pauseMenuBook = Instantiate(pauseMenuBookPrefab, camera.transform, false);
			PreparePauseMenuState();
			_pauseMenuBook.Open();
			onPauseMenuOpened?.Invoke();
		}

		/// <summary>
		/// Zeroes movement and sprint, releases any secondary or interact long press, stops the
		/// modal tool and releases both buttons on the current tool, so nothing stays held while
		/// paused.
		/// </summary>
		private void PreparePauseMenuState()
		{
			_moveInput = Vector2.zero;
			_movementDirectionXZ = Vector2.zero;
			_isSprinting = false;
			CancelCommandLockSecondary();
			ResetInteractInput();
			_modalTool?.Stop();

			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.UseToolPrimary(false);
				CurrentTool.UseToolSecondary(false);
			}
		}

		/// <summary>
		/// Callbacks ignore input while paused, so move and sprint are read directly from the
		/// actions to match keys still held after the menu closes.
		/// </summary>
		private void RestorePlayerInputState()
		{
			_moveInput = _input.User.Move.ReadValue<Vector2>();
			_isSprinting = _input.User.Sprint.IsPressed();
			UpdateMovementDirection();
		}

		/// <summary>
		/// Order matters: held inputs and the knockout are cleared and the instance unpossessed
		/// while World subscriptions and input callbacks still exist, then everything is unhooked,
		/// the cursor freed and any pause menu destroyed.
		/// </summary>
		private void OnDisable()
		{
			CancelCommandLockSecondary();
			_modalTool?.Stop();
			StopKnockout();
			if (IsPossessing)
			{
				Unpossess();
			}

			if (World.lorrivex != null)
			{
				World.lorrivex.onHandleDeleted -= OnHandleDeleted;
				World.lorrivex.onLORRIVEXInstanceLayoutChanged -= UpdateGlobalPossessedIndex;
			}
			UnsubscribeFromFakeLORRIVEXManager();

			_input.User.Move.performed -= OnMovePerformed;
			_input.User.Move.canceled -= OnMoveCanceled;
			_input.User.Look.performed -= OnLookPerformed;
			_input.User.Jump.performed -= OnJumpPerformed;
			_input.User.Sprint.performed -= OnSprintPerformed;
			_input.User.Sprint.canceled -= OnSprintCanceled;
			_input.User.Primary.started -= OnToolPrimaryStarted;
			_input.User.Primary.canceled -= OnToolPrimaryCanceled;
			_input.User.Interact.started -= OnInteractStarted;
			_input.User.Interact.canceled -= OnInteractCanceled;
			_input.User.Secondary.started -= OnToolSecondaryStarted;
			_input.User.Secondary.canceled -= OnToolSecondaryCanceled;
			_input.User.ToolAlt.performed -= OnAltToolPerformed;
			_input.User.ScrollTool.performed -= OnScrollToolPerformed;
			_input.User.QuickSave.performed -= OnQuickSavePerformed;
			_input.User.QuickLoad.performed -= OnQuickLoadPerformed;
			_input.User.ToggleIcons.performed -= OnHintPerformed;
			_input.User.Pause.performed -= OnPausePerformed;

			_input.User.Disable();
			UnlockCursor();
			if (_pauseMenuBook != null)
			{
				Destroy(_pauseMenuBook.gameObject);
				_pauseMenuBook = null;
			}
		}

		/// <summary>
		/// Publishes the possessed instance's resolved index to shaders, or -1 when nothing is
		/// possessed; it is called again on layout changes because resolved indices can move.
		/// </summary>
		private void UpdateGlobalPossessedIndex()
		{
			int globalIndex = (IsPossessing && World.lorrivex) ? World.lorrivex.ResolveHandle(_possessedHandle) : -1;
			Shader.SetGlobalInt(Constants.possessedIndexID, globalIndex);
		}

		/// <summary>
		/// Regaining focus locks the cursor again only if no reason to show it is held; losing
		/// focus always frees it.
		/// </summary>
		private void OnApplicationFocus(bool hasFocus)
		{
			if (hasFocus && !showCursor.value)
			{
				LockCursor();
			}
			else
			{
				UnlockCursor();
			}
		}

		private void OnDestroy()
		{
			_input?.Dispose();
		}

		/// <summary>
		/// Invalid handles are ignored. Otherwise it takes over the handle, caches its pose
		/// (identity if no matrix is available; column 3 is position and column 2 forward),
		/// registers it with the fake manager, reads held keys, hides the instance under this
		/// faction, and sets the camera angles.
		/// </summary>
		public void Possess(Handle handle)
		{
			if (World.lorrivex == null) return;
			if (!World.lorrivex.IsHandleValid(handle)) return;

			if (IsPossessing) Unpossess();

			possessOnEnable = handle;
			// Read before anything else, since a previous loaded pose decides whether the camera
			// drives the angles below.
			bool preserveLoadedCameraPose = _hasLoadedCameraPose;
			_possessedHandle = handle;
			Matrix4x4 matrix = World.lorrivex.GetInstanceMatrixImmediate(handle) ?? Matrix4x4.identity;
			_cachedInstancePosition = matrix.GetColumn(3);
			_cachedInstanceForward = GetSafeForward(matrix.GetColumn(2));

			// Registering and then pulling positions at once replaces the matrix-based cache with
			// the fake manager's values when it has them.
			TrySubscribeToFakeLORRIVEXManager();
			_subscribedFakeLORRIVEXManager?.RegisterHandle(handle);
			OnFakeLORRIVEXPositionsUpdated();

			_moveInput = _input.User.Move.ReadValue<Vector2>();
			_isSprinting = _input.User.Sprint.IsPressed();
			UpdateMovementDirection();

			World.lorrivex.SetInstanceInfo(handle, new LORRIVEXInstanceInfo((byte)RenderMode.HIDDEN, faction, Vector2.zero, 0, 0, 15, (byte)BodyType.HIDDEN, false));
			// A loaded pose is kept and clamped; otherwise yaw and pitch come from the main camera
			// and the instance is moved to the camera's world matrix.
			if (preserveLoadedCameraPose)
			{
				pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
				_hasLoadedCameraPose = false;
			}
			else if (Camera.main != null)
			{
				// Initialize yaw/pitch from the current camera rotation so the view doesn't jump
				Vector3 cameraAngles = Camera.main.transform.eulerAngles;
				yaw = cameraAngles.y;
				pitch = NormalizePitch(cameraAngles.x);

				World.lorrivex.SetInstanceMatrix(handle, Camera.main.transform.localToWorldMatrix);
			}

			UpdateGlobalPossessedIndex();
		}

		/// <summary>
		/// Returns false when nothing is possessed or the matrix cannot be set. Without a forward,
		/// the cached orientation is kept; the translation column is always replaced with position,
		/// and yaw and pitch change only when a forward is given.
		/// </summary>
		public bool TeleportTo(Vector3 position, Vector3? cameraForward = null)
		{
			if (!IsPossessing || World.lorrivex == null)
			{
				return false;
			}

			Quaternion cameraRotation = cameraForward.HasValue
				? global::Tools.SafeLookRotation(cameraForward.Value, Vector3.up)
				: Quaternion.identity;
			Matrix4x4 desiredMatrix = cameraForward.HasValue
				? Matrix4x4.TRS(position, cameraRotation, Vector3.one)
				: Matrix4x4.TRS(_cachedInstancePosition, Quaternion.LookRotation(_cachedInstanceForward), Vector3.one);
			desiredMatrix.SetColumn(3, new Vector4(position.x, position.y, position.z, 1f));

			if (!World.lorrivex.SetInstanceMatrix(_possessedHandle, desiredMatrix))
			{
				return false;
			}

			_cachedInstancePosition = position;
			_cachedInstanceForward = GetSafeForward(desiredMatrix.GetColumn(2));
			if (cameraForward.HasValue)
			{
				Vector3 forwardEuler = cameraRotation.eulerAngles;
				yaw = forwardEuler.y;
				pitch = Mathf.Clamp(NormalizePitch(forwardEuler.x), minPitch, maxPitch);
			}
			// Gives the fake manager the new position, forward (column 2) and up (column 1) so it
			// matches the instance.
			World.fakeLORRIVEXManager?.SetImmediatePose(
				_possessedHandle,
				position,
				desiredMatrix.GetColumn(2),
				desiredMatrix.GetColumn(1));
			return true;
		}

		/// <summary>
		/// Rewrites the instance as hidden with Faction.SHADOW_SPIRIT before releasing it;
		/// possessOnEnable is kept, so enabling again possesses it once more.
		/// </summary>
		public void Unpossess()
		{
			if (!IsPossessing || World.lorrivex == null) return;

			World.lorrivex.SetInstanceInfo(_possessedHandle, new LORRIVEXInstanceInfo((byte)RenderMode.HIDDEN, Faction.SHADOW_SPIRIT, Vector2.zero, 0, 0, 15, (byte)BodyType.HIDDEN, false));

			_subscribedFakeLORRIVEXManager?.UnregisterHandle(_possessedHandle);
			ClearPossessionState();
		}

		/// <summary>
		/// The deleted handle gets no info rewrite, only unregistering and local reset; a deleted
		/// pending handle is also forgotten so OnEnable will not try it.
		/// </summary>
		private void OnHandleDeleted(Handle handle, DeletionReason reason)
		{
			if (_possessedHandle == handle)
			{
				_subscribedFakeLORRIVEXManager?.UnregisterHandle(handle);
				ClearPossessionState();
			}

			if (possessOnEnable == handle)
			{
				possessOnEnable = Handle.Null;
			}
		}

		/// <summary>
		/// Resets movement, jump and cached pose together and publishes -1 as the shader index.
		/// </summary>
		private void ClearPossessionState()
		{
			_possessedHandle = Handle.Null;
			_moveInput = Vector2.zero;
			_isSprinting = false;
			_jumpRequested = false;
			_movementDirectionXZ = Vector2.zero;
			_cachedInstancePosition = Vector3.zero;
			_cachedInstanceForward = Vector3.forward;
			UpdateGlobalPossessedIndex();
		}

		/// <summary>
		/// The fake manager check runs even while paused or knocked out; the camera, jump, long
		/// presses and digit keys are only processed while possessing and active.
		/// </summary>
		private void Update()
		{
			TrySubscribeToFakeLORRIVEXManager();

			if (IsKnockedOut || IsPauseMenuOpen || !IsPossessing || World.lorrivex == null) return;

			// Escape frees the cursor; a left click locks it again only when no reason to show the
			// cursor is held.
			if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
			{
				UnlockCursor();
			}
			else if (!showCursor.value && Cursor.lockState != CursorLockMode.Locked)
			{
				var mouse = Mouse.current;
				if (mouse != null && mouse.leftButton.wasPressedThisFrame)
				{
					LockCursor();
				}
			}

			// Read game thread stuff
			UpdateCameraTransform();

			TryDispatchJump();

			UpdateInteractLongPress();
			UpdateToolSecondaryLongPress();
			PollToolSelectionKeys();
		}

		private void UpdateCameraTransform()
		{
			// Update camera
			if (Camera.main == null) return;

			// Camera roll is always zero; position is the cached instance position plus headOffset
			// in world space, not rotated by yaw.
			Camera.main.transform.position = _cachedInstancePosition + headOffset;
			Camera.main.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
		}

		/// <summary>
		/// Switches subscription when World.fakeLORRIVEXManager changes, registering the possessed
		/// handle with the new manager; a null manager leaves nothing subscribed.
		/// </summary>
		private void TrySubscribeToFakeLORRIVEXManager()
		{
			FakeLORRIVEXManager activeManager = World.fakeLORRIVEXManager;
			if (_subscribedFakeLORRIVEXManager == activeManager)
			{
				return;
			}

			UnsubscribeFromFakeLORRIVEXManager();
			if (activeManager == null)
			{
				return;
			}

			_subscribedFakeLORRIVEXManager = activeManager;
			_subscribedFakeLORRIVEXManager.onPositionsUpdated += OnFakeLORRIVEXPositionsUpdated;
			if (IsPossessing)
			{
				_subscribedFakeLORRIVEXManager.RegisterHandle(_possessedHandle);
			}
		}

		private void UnsubscribeFromFakeLORRIVEXManager()
		{
			if (_subscribedFakeLORRIVEXManager == null)
			{
				return;
			}

			_subscribedFakeLORRIVEXManager.onPositionsUpdated -= OnFakeLORRIVEXPositionsUpdated;
			_subscribedFakeLORRIVEXManager = null;
		}

		/// <summary>
		/// Each value is updated only if the manager has one for the possessed stable index;
		/// otherwise the last cached value stays.
		/// </summary>
		private void OnFakeLORRIVEXPositionsUpdated()
		{
			if (!IsPossessing || _subscribedFakeLORRIVEXManager == null)
			{
				return;
			}

			if (_subscribedFakeLORRIVEXManager.TryGetPosition(_possessedHandle.stableIndex, out Vector3 position))
			{
				_cachedInstancePosition = position;
			}

			if (_subscribedFakeLORRIVEXManager.TryGetForward(_possessedHandle.stableIndex, out Vector3 forward))
			{
				_cachedInstanceForward = forward;
			}
		}

		/// <summary>
		/// Near-zero vectors (squared length 1e-6 or less) fall back to world forward so later
		/// LookRotation calls get a usable direction.
		/// </summary>
		private static Vector3 GetSafeForward(Vector3 forward)
		{
			return forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
		}

		/// <summary>
		/// Zero while knocked out, paused or typing; carrying heavy gives crouchSpeed; otherwise
		/// sprint gives runSpeed unless preventSprinting holds a reason.
		/// </summary>
		public float PossessedMovementSpeed
		{
			get
			{
				if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField)
				{
					return 0f;
				}

				if (carryingHeavy)
				{
					return crouchSpeed;
				}

				return _isSprinting && !(preventSprinting != null && preventSprinting.value) ? runSpeed : walkSpeed;
			}
		}

		public void SetCarryingHeavy(bool value)
		{
			carryingHeavy = value;
		}

		/// <summary>
		/// Rotates input by yaw on the XZ plane: at yaw 0, forward is (0,0,1) and right is (1,0,0),
		/// so input (1,1) gives about (0.707,0.707); at yaw 90, input (0,1) gives (1,0). Values are
		/// normalized, so diagonals are not faster.
		/// </summary>
		private void UpdateMovementDirection()
		{
			if (!IsPossessing)
			{
				_movementDirectionXZ = Vector2.zero;
				return;
			}

			Vector2 direction = Vector2.zero;
			if (_moveInput.sqrMagnitude > 0.0001f)
			{
				float yawRad = yaw * Mathf.Deg2Rad;
				Vector3 forward = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
				Vector3 right = new Vector3(forward.z, 0f, -forward.x);
				Vector3 worldMove = (forward * _moveInput.y) + (right * _moveInput.x);
				if (worldMove.sqrMagnitude > 0.0001f)
				{
					worldMove.Normalize();
					direction = new Vector2(worldMove.x, worldMove.z);
				}
			}

			_movementDirectionXZ = direction;
		}

		/// <summary>
		/// Blocked input still zeroes movement, so a key held before typing or pausing does not
		/// keep moving the player.
		/// </summary>
		private void OnMovePerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField) { _moveInput = Vector2.zero; UpdateMovementDirection(); return; }
			_moveInput = ctx.ReadValue<Vector2>();
			UpdateMovementDirection();
		}

		private void OnMoveCanceled(InputAction.CallbackContext ctx)
		{
			_moveInput = Vector2.zero;
			UpdateMovementDirection();
		}

		private void OnJumpPerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField || !IsPossessing || Time.time < _nextJumpTime)
			{
				return;
			}

			_jumpRequested = true;
			_nextJumpTime = Time.time + Mathf.Max(0f, jumpInterval);
		}

		/// <summary>
		/// The request stays set until the utilities accept the dispatch, so it is retried on each
		/// Update until it succeeds.
		/// </summary>
		private void TryDispatchJump()
		{
			if (!_jumpRequested || World.lorrivex == null)
			{
				return;
			}

			float jumpImpulse = Mathf.Sqrt(2f * 9.81f * Mathf.Max(0f, jumpHeight));
			if (World.lorrivexUtilities != null &&
				World.lorrivexUtilities.TryDispatchPlayerJump(_possessedHandle, jumpImpulse, OnJumped))
			{
				_jumpRequested = false;
			}
		}

		/// <summary>
		/// Plays the jump sound only if still possessing and not knocked out when the jump callback
		/// comes back.
		/// </summary>
		private void OnJumped()
		{
			if (!IsPossessing ||
				IsKnockedOut ||
				jumpAudioGroup == null ||
				World.soundManager == null)
			{
				return;
			}

			World.soundManager.PlayAudioGroup(jumpAudioGroup);
		}

		/// <summary>
		/// Look works only while the cursor is locked; with sensitivity 0.1, a delta of (10,4)
		/// turns yaw by 1 and lowers pitch by 0.4, then movement is turned to the new heading.
		/// </summary>
		private void OnLookPerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut ||
				IsPauseMenuOpen ||
				IsTypingInInputField ||
				Cursor.lockState != CursorLockMode.Locked)
			{
				return;
			}

			Vector2 delta = ctx.ReadValue<Vector2>() * mouseSensitivity;

			onLookPerformed?.Invoke(delta);

			yaw += delta.x;
			pitch = Mathf.Clamp(pitch - delta.y, minPitch, maxPitch);
			UpdateMovementDirection();
		}

		private void OnSprintPerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField)
			{
				return;
			}

			_isSprinting = true;
		}

		private void OnSprintCanceled(InputAction.CallbackContext ctx)
		{
			_isSprinting = false;
		}

		/// <summary>
		/// Priority: active modal tool, then the hand while grab-locked, then the current tool; a
		/// visible cursor blocks only the current tool.
		/// </summary>
		private void OnToolPrimaryStarted(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField) return;
			if (_modalTool != null && _modalTool.isActiveAndEnabled)
			{
				_modalTool.UseToolPrimary(true);
				return;
			}
			// if grabbed, defer to Hand tool
			if (IsGrabLocked)
			{
				handService.UseHandPrimary(true);
				return;
			}
			// possession-mode schemes can drop out of cursor-gameplay mode when the mouse leaves the game window;
			// while that's true, click should NOT fire the tool (collapses tandem primary+secondary by construction).
			if (showCursor.value) return;
			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.UseToolPrimary(true);
			}
		}

		/// <summary>
		/// Typing and a visible cursor are not checked, so a release always reaches whichever
		/// receiver is first in the same priority order.
		/// </summary>
		private void OnToolPrimaryCanceled(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen) return;
			if (_modalTool != null && _modalTool.isActiveAndEnabled)
			{
				_modalTool.UseToolPrimary(false);
				return;
			}
			if (IsGrabLocked)
			{
				handService.UseHandPrimary(false);
				return;
			}
			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.UseToolPrimary(false);
			}
		}

		/// <summary>
		/// The state is cleared first so a stale press cannot carry over; a press while typing
		/// leaves it cleared.
		/// </summary>
		private void OnInteractStarted(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen) return;
			ResetInteractInput();
			if (IsTypingInInputField) return;
			_interactPressed = true;
			_interactPressedTime = Time.unscaledTime;
		}

		/// <summary>
		/// Knockout just clears state. A short tap sends onInteract true then false; a long press
		/// sends only the long-press release, and only if it was dispatched.
		/// </summary>
		private void OnInteractCanceled(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut)
			{
				ResetInteractInput();
				return;
			}
			if (!_interactPressed) return;

			if (IsTypingInInputField)
			{
				if (_longPressTriggered && _longPressDispatched) onLongPressInteract?.Invoke(false);
				ResetInteractInput();
				return;
			}

			if (_longPressTriggered)
			{
				if (_longPressDispatched)
				{
					onLongPressInteract?.Invoke(false);
				}
			}
			else
			{
				onInteract?.Invoke(true);
				onInteract?.Invoke(false);
			}

			ResetInteractInput();
		}

		/// <summary>
		/// Marks the press as long once it has been held longPressDuration in unscaled time; for
		/// example, with 0.30, a press at 10.0 becomes long on the first Update at or after 10.3.
		/// </summary>
		private void UpdateInteractLongPress()
		{
			if (IsPauseMenuOpen || IsTypingInInputField) return;
			if (!_interactPressed) return;
			if (_longPressTriggered) return;

			if (Time.unscaledTime - _interactPressedTime < Mathf.Max(0f, longPressDuration))
			{
				return;
			}

			_longPressTriggered = true;

			// build-part-mode modal: don't fire onLongPressInteract on entry — the modal's own use of the
			// primary channel owns this press. We still set _longPressTriggered so OnInteractCanceled skips
			// the short-tap "Mode" action when the release comes delayed.
			if (_modalTool != null && _modalTool.isActiveAndEnabled) return;

			_longPressDispatched = true;
			onLongPressInteract?.Invoke(true);
		}

		/// <summary>
		/// When the command service can start a lock selection, the press becomes a pending
		/// command-lock press instead of a tool use; grab-lock or a visible cursor blocks both.
		/// </summary>
		private void OnToolSecondaryStarted(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField || IsGrabLocked) return;
			// possession-mode schemes can drop out of cursor-gameplay mode when the mouse leaves the game window;
			// while that's true, click should NOT fire the tool (collapses tandem primary+secondary by construction).
			if (showCursor.value) return;
			if (World.commandService?.CanStartCommandLockSelection() == true)
			{
				_commandLockSecondaryPending = true;
				_longPressSecondaryDispatched = false;
				_toolSecondaryPressedTime = Time.unscaledTime;
				return;
			}
			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.UseToolSecondary(true);
			}
		}

		/// <summary>
		/// A pending command-lock press is handled before the knockout and pause checks, so its
		/// state is always cleared; a release before the long press fires counts as a click.
		/// </summary>
		private void OnToolSecondaryCanceled(InputAction.CallbackContext ctx)
		{
			if (_commandLockSecondaryPending)
			{
				if (!_longPressSecondaryDispatched && !IsTypingInInputField)
				{
					onCommandLockClick?.Invoke();
				}
				CancelCommandLockSecondary();
				return;
			}
			if (IsKnockedOut || IsPauseMenuOpen || IsGrabLocked) return;
			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.UseToolSecondary(false);
			}
		}

		/// <summary>
		/// Fires onLongPressSecondary(true) once per pending press, after longPressDuration has
		/// passed.
		/// </summary>
		private void UpdateToolSecondaryLongPress()
		{
			if (IsPauseMenuOpen || IsTypingInInputField) return;
			if (!_commandLockSecondaryPending || _longPressSecondaryDispatched) return;
			if (Time.unscaledTime - _toolSecondaryPressedTime < Mathf.Max(0f, longPressDuration)) return;

			_longPressSecondaryDispatched = true;
			onLongPressSecondary?.Invoke(true);
		}

		private void OnAltToolPerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField || IsGrabLocked) return;
			// possession-mode schemes can drop out of cursor-gameplay mode when the mouse leaves the game window;
			// while that's true, alt-key/hotkey should NOT switch tools/fire alt either.
			if (showCursor.value) return;

			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.OnAltToolKey();
			}
		}

		/// <summary>
		/// Wraps around the list: with 3 tools, index 0 scrolling down gives (0 - 1 + 3) % 3 = 2,
		/// and no selection (-1) scrolling up gives 0. With one tool the index does not change and
		/// no event fires.
		/// </summary>
		private void OnScrollToolPerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsPauseMenuOpen || IsTypingInInputField || !allowCyclingTools || showCursor.value || tools == null || tools.Count == 0)
			{
				return;
			}

			float scrollValue = ctx.ReadValue<float>();
			if (Mathf.Approximately(scrollValue, 0f))
			{
				return;
			}

			int direction = scrollValue > 0f ? 1 : -1;
			int next = (_currentToolIndex + direction + tools.Count) % tools.Count;

			Tool previous = CurrentTool;
			if (next == _currentToolIndex)
			{
				return;
			}

			SelectTool(next);

			onToolScrolled?.Invoke(previous, CurrentTool);
		}

		/// <summary>
		/// Saves to a fixed slot name and reports the result only in the log; it works while the
		/// pause menu is open.
		/// </summary>
		private void OnQuickSavePerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsTypingInInputField)
			{
				return;
			}

			WorldSerializer serializer = World.worldSerializer;
			if (serializer == null)
			{
				Debug.LogWarning("[PlayerController] Quick save skipped because no WorldSerializer is active.");
				return;
			}

			serializer.Save("test", success =>
			{
				Debug.Log(success
					? "[PlayerController] Quick save completed: test"
					: "[PlayerController] Quick save failed: test");
			});
		}

		private void OnQuickLoadPerformed(InputAction.CallbackContext ctx)
		{
			if (IsKnockedOut || IsTypingInInputField)
			{
				return;
			}

			WorldSerializer serializer = World.worldSerializer;
			if (serializer == null)
			{
				Debug.LogWarning("[PlayerController] Quick load skipped because no WorldSerializer is active.");
				return;
			}

			serializer.Load("test", success =>
			{
				Debug.Log(success
					? "[PlayerController] Quick load completed: test"
					: "[PlayerController] Quick load failed: test");
			});
		}

		/// <summary>
		/// Digit keys 1 to 9 map to indices 0 to 8; the lowest digit pressed this frame wins, and
		/// indices outside the list or already selected are ignored.
		/// </summary>
		private void PollToolSelectionKeys()
		{
			if (IsKnockedOut || IsTypingInInputField || !allowCyclingTools || IsGrabLocked)
			{
				return;
			}

			if (tools == null || tools.Count == 0)
			{
				return;
			}

			var keyboard = Keyboard.current;
			if (keyboard == null)
			{
				return;
			}

			int requestedIndex = -1;

			if (keyboard.digit1Key.wasPressedThisFrame)
			{
				requestedIndex = 0;
			}
			else if (keyboard.digit2Key.wasPressedThisFrame)
			{
				requestedIndex = 1;
			}
			else if (keyboard.digit3Key.wasPressedThisFrame)
			{
				requestedIndex = 2;
			}
			else if (keyboard.digit4Key.wasPressedThisFrame)
			{
				requestedIndex = 3;
			}
			else if (keyboard.digit5Key.wasPressedThisFrame)
			{
				requestedIndex = 4;
			}
			else if (keyboard.digit6Key.wasPressedThisFrame)
			{
				requestedIndex = 5;
			}
			else if (keyboard.digit7Key.wasPressedThisFrame)
			{
				requestedIndex = 6;
			}
			else if (keyboard.digit8Key.wasPressedThisFrame)
			{
				requestedIndex = 7;
			}
			else if (keyboard.digit9Key.wasPressedThisFrame)
			{
				requestedIndex = 8;
			}

			if (requestedIndex < 0 || requestedIndex >= tools.Count || requestedIndex == _currentToolIndex)
			{
				return;
			}

			SelectTool(requestedIndex);
		}

		/// <summary>
		/// Out-of-range or current indices are ignored; otherwise the old tool is disabled before
		/// the new one is enabled, and onToolSelected gets both.
		/// </summary>
		private void SelectTool(int next)
		{
			if (tools == null || next < 0 || next >= tools.Count || next == _currentToolIndex)
			{
				return;
			}

			Tool previous = CurrentTool;
			if (previous != null)
			{
				previous.enabled = false;
			}

			_currentToolIndex = next;

			Tool current = CurrentTool;
			if (current != null)
			{
				current.enabled = true;
			}

			onToolSelected?.Invoke(previous, current);
		}

		/// <summary>
		/// Turns Unity's 0..360 euler X into a signed angle; for example, 350 becomes -10 so it can
		/// be clamped against minPitch.
		/// </summary>
		private static float NormalizePitch(float eulerX)
		{
			return eulerX > 180f ? eulerX - 360f : eulerX;
		}

		/// <summary>
		/// Returns early if a knockout is already running. Otherwise it releases held presses and
		/// tools, blocks all controls, clears movement and starts the routine.
		/// </summary>
		private void BeginKnockout()
		{
			if (_knockoutCoroutine != null) return;
			CancelCommandLockSecondary();
			_modalTool?.Stop();
			if (_longPressTriggered && _longPressDispatched) onLongPressInteract?.Invoke(false);
			if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
			{
				CurrentTool.UseToolPrimary(false);
				CurrentTool.UseToolSecondary(false);
			}
			disableAllControls.Add(ReasonToDisableAllControls.KNOCKED_OUT);

			_moveInput = Vector2.zero;
			_movementDirectionXZ = Vector2.zero;
			_isSprinting = false;
			ResetInteractInput();
			_knockoutMovieFinished = false;

			_knockoutCoroutine = StartCoroutine(KnockoutRoutine());
		}

		/// <summary>
		/// Each frame it drives the dizzy effect from the curves; once movieDelay has passed it
		/// passes the player out and starts the movie, and it keeps going until the movie reports
		/// finished. It then removes the effect, returns controls and refills health.
		/// </summary>
		private IEnumerator KnockoutRoutine()
		{
			float elapsed = 0f;
			bool movieStarted = false;
			float dizzyDuration = Mathf.Max(0f, koDizzyAnimDuration);
			float movieDelay = Mathf.Max(0f, koMovie3DDelay);

			while (!movieStarted || !_knockoutMovieFinished)
			{
				float t = dizzyDuration <= 0f ? 1f : Mathf.Clamp01(elapsed / dizzyDuration);
				DizzyRenderFeature.Enable(
					koDizzyStrength.Evaluate(t),
					koDizzyRadius.Evaluate(t),
					koDizzySpeed.Evaluate(t),
					elapsed,
					koDizzyBlink.Evaluate(t));

				if (!movieStarted && elapsed >= movieDelay)
				{
					movieStarted = true;
					ApplyPassOut();
					Movie3DManager movieManager = World.movie3DManager;
					if (movieManager == null)
					{
						// With no movie manager the knockout counts as finished, so the loop ends
						// in this same frame.
						_knockoutMovieFinished = true;
					}
					else
					{
						movieManager.PlayMovie(koMovie3D, OnKnockoutMovieFinished);
					}
				}

				if (movieStarted && _knockoutMovieFinished) break;

				elapsed += Time.deltaTime;
				yield return null;
			}

			DizzyRenderFeature.Disable();
			disableAllControls.Remove(ReasonToDisableAllControls.KNOCKED_OUT);
			_knockoutCoroutine = null;
			health = _maxHealth;
		}

		private void OnKnockoutMovieFinished()
		{
			_knockoutMovieFinished = true;
		}

		/// <summary>
		/// Moves the player to the active WolfMama, if there is one, keeping the current facing;
		/// TeleportTo does nothing if nothing is possessed. Then it passes passOutHours of game
		/// time.
		/// </summary>
		public void ApplyPassOut()
		{
			WolfMama wolfMama = WolfMama.ActiveInstance;
			if (wolfMama != null)
			{
				TeleportTo(wolfMama.transform.position);
			}

			World.dayManager?.PassTime(passOutHours);
		}

		/// <summary>
		/// Refills health only if a routine was running, but always removes the dizzy effect and
		/// the knocked-out reason.
		/// </summary>
		private void StopKnockout()
		{
			if (_knockoutCoroutine != null)
			{
				StopCoroutine(_knockoutCoroutine);
				_knockoutCoroutine = null;
				health = _maxHealth;
			}
			_knockoutMovieFinished = true;
			DizzyRenderFeature.Disable();
			disableAllControls.Remove(ReasonToDisableAllControls.KNOCKED_OUT);
		}

		private static void LockCursor()
		{
			Cursor.lockState = CursorLockMode.Locked;
			Cursor.visible = false;
		}

		private static void UnlockCursor()
		{
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
		}

		/// <summary>
		/// Change callback for showCursor: unlocks when any reason is held and locks when none is.
		/// </summary>
		private static void UpdateCursorVisibility()
		{
			if (showCursor.value)
			{
				UnlockCursor();
			}
			else
			{
				LockCursor();
			}
		}

		public enum ReasonToShowCursor {BUILD_PART_UI, PROMPT_UI, SLEEPING, DEBUG_UI, HEADPAT, PAUSE_MENU }
		public enum ReasonToDisableAllControls { KNOCKED_OUT }
		public enum SlowPlayerReasons { HEAVY_RIGID_TRANSFORM }
	}
}
