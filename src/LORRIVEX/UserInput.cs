// The C# wrapper that Unity's Input System generates from the UserInput.inputactions asset, which is not in the repo:
// written here in the generated form, with the asset's JSON (one action map, User) and the members the game uses.
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace LORRIVEX
{
    public partial class @UserInput : IDisposable
    {
        /// <summary>
        /// Holds every map and action built from the JSON. All cached fields below point into it,
        /// and Dispose destroys it.
        /// </summary>
        public InputActionAsset asset { get; }

        /// <summary>
        /// Builds the asset from inline JSON, then looks up the map and each action once. It caches
        /// them in readonly fields, so UserActions can hand them out without string lookups.
        /// </summary>
        public @UserInput()
        {
            // The JSON defines thirteen actions in the User map. Move is a 2D vector composite
            // built from W, S, A and D, Look reads mouse delta, and ScrollTool reads the scroll
            // wheel's y axis. The rest are buttons bound to single keys or mouse buttons: space,
            // left shift, left and right mouse, E, R, F5, F9, Tab and Escape. The three Value
            // actions set initialStateCheck, so on enabling they take up a control that is already
            // held instead of waiting for a change. No control schemes or binding groups are
            // declared, so every binding is active on whatever devices the asset can use.
            asset = InputActionAsset.FromJson(@"{
            ""name"": ""UserInput"",
            ""maps"": [
                {
                    ""name"": ""User"",
                    ""id"": ""54da0c80-b51d-4890-bc4e-a964934680d6"",
                    ""actions"": [
                        {
                            ""name"": ""Move"",
                            ""type"": ""Value"",
                            ""id"": ""025b6875-82ee-4da3-a6f5-df368cf135d8"",
                            ""expectedControlType"": ""Vector2"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": true
                        },
                        {
                            ""name"": ""Look"",
                            ""type"": ""Value"",
                            ""id"": ""c9c5bcb1-5740-4ba3-bdbf-121c8d24fdac"",
                            ""expectedControlType"": ""Vector2"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": true
                        },
                        {
                            ""name"": ""Jump"",
                            ""type"": ""Button"",
                            ""id"": ""2e298924-02c1-493d-a6c1-c1808c937be8"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""Sprint"",
                            ""type"": ""Button"",
                            ""id"": ""a8acd5b4-e040-4567-8f83-8926f46f33ad"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""Primary"",
                            ""type"": ""Button"",
                            ""id"": ""76cf3343-0594-41dc-be64-bfe710ee19f2"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""Interact"",
                            ""type"": ""Button"",
                            ""id"": ""eb5d0a7a-f047-40ec-84f4-f11c86723081"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""Secondary"",
                            ""type"": ""Button"",
                            ""id"": ""aca6c158-4433-4153-ba02-532f79f97010"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""ToolAlt"",
                            ""type"": ""Button"",
                            ""id"": ""ae708356-d6d3-43f5-9c5a-0cbede327b6d"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""ScrollTool"",
                            ""type"": ""Value"",
                            ""id"": ""508982f2-3512-40b7-af9e-0802a7424489"",
                            ""expectedControlType"": ""Axis"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": true
                        },
                        {
                            ""name"": ""QuickSave"",
                            ""type"": ""Button"",
                            ""id"": ""2cb05b14-57ab-4bdc-ba7a-32bb37a60a24"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""QuickLoad"",
                            ""type"": ""Button"",
                            ""id"": ""48867751-55c4-46af-8781-b7c3c3d8a695"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""ToggleIcons"",
                            ""type"": ""Button"",
                            ""id"": ""b8dc7929-0eee-4b50-8129-32f0851b356e"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        },
                        {
                            ""name"": ""Pause"",
                            ""type"": ""Button"",
                            ""id"": ""a3b62598-7f62-49ea-b274-035c23508048"",
                            ""expectedControlType"": ""Button"",
                            ""processors"": """",
                            ""interactions"": """",
                            ""initialStateCheck"": false
                        }
                    ],
                    ""bindings"": [
                        {
                            ""name"": ""WASD"",
                            ""id"": ""3d341256-9365-43ce-8e4a-c3da3a386892"",
                            ""path"": ""2DVector"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Move"",
                            ""isComposite"": true,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": ""up"",
                            ""id"": ""3402ee37-c097-4390-bc82-574c4def9613"",
                            ""path"": ""<Keyboard>/w"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Move"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": true
                        },
                        {
                            ""name"": ""down"",
                            ""id"": ""0401679b-bbb3-4f70-860e-c3ed5590fc88"",
                            ""path"": ""<Keyboard>/s"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Move"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": true
                        },
                        {
                            ""name"": ""left"",
                            ""id"": ""d1e96dd5-0606-4b5c-a3fd-7fb2d42a068f"",
                            ""path"": ""<Keyboard>/a"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Move"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": true
                        },
                        {
                            ""name"": ""right"",
                            ""id"": ""61cd7519-3a7e-44b0-b617-54c1ab250f37"",
                            ""path"": ""<Keyboard>/d"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Move"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": true
                        },
                        {
                            ""name"": """",
                            ""id"": ""4533ad0c-1e7c-4446-83f8-a1e5b8617186"",
                            ""path"": ""<Mouse>/delta"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Look"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""0296e82a-86a0-44ab-9b5f-b0efd61419af"",
                            ""path"": ""<Keyboard>/space"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Jump"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""41456bb2-f5cb-4bbb-ac75-74a39710f948"",
                            ""path"": ""<Keyboard>/leftShift"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Sprint"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""ce6aa980-ae68-42c0-b093-f7780d440aa6"",
                            ""path"": ""<Mouse>/leftButton"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Primary"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""f352f8c5-0aec-47cc-9a7b-71592a8548d8"",
                            ""path"": ""<Keyboard>/e"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Interact"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""886d6cc6-6899-4797-b303-86ef5bc676e4"",
                            ""path"": ""<Mouse>/rightButton"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Secondary"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""6d42f36e-d4f2-4e31-a55f-0303458953dd"",
                            ""path"": ""<Keyboard>/r"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""ToolAlt"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""67ea3f6c-b9fe-40aa-af18-95728f1fd31f"",
                            ""path"": ""<Mouse>/scroll/y"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""ScrollTool"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""fd1696aa-9057-4222-8457-b65fd594c3be"",
                            ""path"": ""<Keyboard>/f5"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""QuickSave"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""4818eac9-aafd-42cc-b662-59cac7345b42"",
                            ""path"": ""<Keyboard>/f9"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""QuickLoad"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""ccb1553c-ccea-4147-8512-6ad9a479ed23"",
                            ""path"": ""<Keyboard>/tab"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""ToggleIcons"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        },
                        {
                            ""name"": """",
                            ""id"": ""be204797-b4af-4fa3-a895-5bc542a1e092"",
                            ""path"": ""<Keyboard>/escape"",
                            ""interactions"": """",
                            ""processors"": """",
                            ""groups"": """",
                            ""action"": ""Pause"",
                            ""isComposite"": false,
                            ""isPartOfComposite"": false
                        }
                    ]
                }
            ],
            ""controlSchemes"": []
        }");
            // With throwIfNotFound, a renamed or missing map or action fails here with an
            // exception at construction. Without it, the result would be a null field that only
            // fails at first use.
            m_User = asset.FindActionMap("User", throwIfNotFound: true);
            // Move's value comes from the WASD composite, which merges the four keys into one
            // Vector2. Holding W and D gives a diagonal, and opposite keys cancel each other out.
            m_User_Move = m_User.FindAction("Move", throwIfNotFound: true);
            // Look is bound to mouse delta, so it gives the pointer's movement since the last
            // update, not a position. It reads zero while the mouse is still.
            m_User_Look = m_User.FindAction("Look", throwIfNotFound: true);
            m_User_Jump = m_User.FindAction("Jump", throwIfNotFound: true);
            m_User_Sprint = m_User.FindAction("Sprint", throwIfNotFound: true);
            m_User_Primary = m_User.FindAction("Primary", throwIfNotFound: true);
            m_User_Interact = m_User.FindAction("Interact", throwIfNotFound: true);
            m_User_Secondary = m_User.FindAction("Secondary", throwIfNotFound: true);
            m_User_ToolAlt = m_User.FindAction("ToolAlt", throwIfNotFound: true);
            // ScrollTool is an Axis value, so it reads a single float, unlike the Vector2 of Move
            // and Look.
            m_User_ScrollTool = m_User.FindAction("ScrollTool", throwIfNotFound: true);
            m_User_QuickSave = m_User.FindAction("QuickSave", throwIfNotFound: true);
            m_User_QuickLoad = m_User.FindAction("QuickLoad", throwIfNotFound: true);
            m_User_ToggleIcons = m_User.FindAction("ToggleIcons", throwIfNotFound: true);
            // Each name passed here must match an action name in the JSON exactly, including case.
            // Because the lookups run once, every UserActions property is a plain field read.
            m_User_Pause = m_User.FindAction("Pause", throwIfNotFound: true);
        }

        /// <summary>
        /// Destroys the asset built in the constructor. The cached map and actions belong to that
        /// asset, so neither this wrapper nor any UserActions copy should be used afterwards.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(asset);
        }

        /// <summary>
        /// Limits which devices the asset's actions bind to. Null lets them use every available
        /// device.
        /// </summary>
        public ReadOnlyArray<InputDevice>? devices
        {
            get => asset.devices;
            // The setter forwards straight to the asset, so the restriction applies to all
            // thirteen actions at once.
            set => asset.devices = value;
        }

        /// <summary>
        /// These fields are assigned only in the constructor and are readonly. They always point at
        /// objects in the one asset this instance built.
        /// </summary>
        private readonly InputActionMap m_User;
        private readonly InputAction m_User_Move;
        private readonly InputAction m_User_Look;
        private readonly InputAction m_User_Jump;
        private readonly InputAction m_User_Sprint;
        private readonly InputAction m_User_Primary;
        private readonly InputAction m_User_Interact;
        private readonly InputAction m_User_Secondary;
        private readonly InputAction m_User_ToolAlt;
        private readonly InputAction m_User_ScrollTool;
        private readonly InputAction m_User_QuickSave;
        private readonly InputAction m_User_QuickLoad;
        private readonly InputAction m_User_ToggleIcons;
        private readonly InputAction m_User_Pause;

        /// <summary>
        /// A lightweight view of the User map that stores only the wrapper reference. Copies are
        /// cheap, and all of them read the same cached actions.
        /// </summary>
        public struct UserActions
        {
            private @UserInput m_Wrapper;

            /// <summary>
            /// A default UserActions has a null wrapper, so every member throws on use. Obtain one
            /// through the User property instead.
            /// </summary>
            public UserActions(@UserInput wrapper) { m_Wrapper = wrapper; }

            /// <summary>
            /// Each property returns the same cached InputAction every time. Handlers subscribed to
            /// its events therefore stay attached to that one object, whichever copy of the struct
            /// they came through.
            /// </summary>
            public InputAction @Move => m_Wrapper.m_User_Move;
            public InputAction @Look => m_Wrapper.m_User_Look;
            public InputAction @Jump => m_Wrapper.m_User_Jump;
            public InputAction @Sprint => m_Wrapper.m_User_Sprint;
            public InputAction @Primary => m_Wrapper.m_User_Primary;
            public InputAction @Interact => m_Wrapper.m_User_Interact;
            public InputAction @Secondary => m_Wrapper.m_User_Secondary;
            public InputAction @ToolAlt => m_Wrapper.m_User_ToolAlt;
            public InputAction @ScrollTool => m_Wrapper.m_User_ScrollTool;
            public InputAction @QuickSave => m_Wrapper.m_User_QuickSave;
            public InputAction @QuickLoad => m_Wrapper.m_User_QuickLoad;
            public InputAction @ToggleIcons => m_Wrapper.m_User_ToggleIcons;
            public InputAction @Pause => m_Wrapper.m_User_Pause;
            /// <summary>
            /// Returns the map itself, which Enable and Disable act on as a whole, switching all
            /// thirteen actions together.
            /// </summary>
            public InputActionMap Get() { return m_Wrapper.m_User; }
            /// <summary>
            /// Actions report nothing until their map is enabled, and nothing in this class enables
            /// it. Callers must call Enable before they read input.
            /// </summary>
            public void Enable() { Get().Enable(); }
            /// <summary>
            /// Turns off every action in the map at once.
            /// </summary>
            public void Disable() { Get().Disable(); }
        }

        /// <summary>
        /// Each read builds a new struct around this wrapper. As a value type it needs no heap
        /// allocation, and every copy shares the same map and actions.
        /// </summary>
        public UserActions @User => new UserActions(this);
    }
}
