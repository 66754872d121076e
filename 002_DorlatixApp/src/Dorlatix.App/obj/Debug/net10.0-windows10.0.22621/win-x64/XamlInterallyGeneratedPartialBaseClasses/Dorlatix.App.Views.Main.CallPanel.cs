/*
 * Connects the panel's markup to its data. InitializeComponent loads the markup, and the loader
 * hands named elements to Connect. For the root element, GetBindingConnector creates a
 * CallPanel_obj1_Bindings object, points it at this panel and hooks Loading. On the first Loading,
 * Update walks from the panel through ViewModel, Call, Options, Referrals and Captions, writing
 * element properties directly and queuing method-based bindings in PendingFunctionBindings, which
 * CompleteUpdate runs. The nested tracking object subscribes to PropertyChanged, CollectionChanged
 * and the IsWide property callback along that path. On a notification it replays the matching
 * Update_ method with DATA_CHANGED and then flushes the queue. A phase mask decides which bindings
 * run in which pass.
 */
namespace Dorlatix.App.Views.Main
{
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.DorlatixVtableClasses.Dorlatix_App_Views_Main_RestoreSectionWinRTTypeDetails))]
    public sealed partial class CallPanel : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Named elements below are filled by Connect from their connection ids, for example
        /// FillRow from id 2. Captions (id 5) and CaptionsList (id 28) are the same elements the
        /// bindings object stores as obj5 and obj28.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.RowDefinition FillRow;

        /// <summary>
        /// Narrow and Wide are the visual states that OnIsWideChanged selects by name.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.VisualState Narrow;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.VisualState Wide;

        /// <summary>
        /// This border's Visibility is written by the CaptionsVisibility function binding through
        /// obj5.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border Captions;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid StartStop;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel Saved;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid Status;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.RowDefinition CaptionsBody;

        /// <summary>
        /// This list's ItemsSource and automation name are set through obj28 in the bindings
        /// object.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ListView CaptionsList;

        /// <summary>
        /// Set by InitializeComponent before loading and again by Connect, so a second
        /// InitializeComponent call returns at once.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private bool _contentLoaded;

        /// <summary>
        /// Holds the bindings object created in GetBindingConnector, typed by the
        /// ICallPanel_Bindings contract so callers can Initialize, Update or StopTracking it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private ICallPanel_Bindings Bindings;

        /// <summary>
        /// Binds the panel's elements to the panel and its view models. Connect stores elements,
        /// Update/Update_ push current values, and PendingFunctionBindings plus CompleteUpdate
        /// defer method calls such as Palette.Hint until a pass ends. The nested tracking object
        /// re-enters the Update_ methods on change notifications.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.DorlatixVtableClasses.Dorlatix_App_Views_Main_ReferralPanel_ReferralPanel_obj1_BindingsWinRTTypeDetails))]
        private class CallPanel_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ICallPanel_Bindings
        {
            /// <summary>
            /// The CallPanel every path is read from. SetDataRoot sets it, and
            /// UpdateChildListeners_ replaces it when given a non-null panel.
            /// </summary>
            private global::Dorlatix.App.Views.Main.CallPanel dataRoot;
            /// <summary>
            /// Guards Initialize so the full update runs once. StopTracking clears it, so the next
            /// Loading or Activated does a full pass again.
            /// </summary>
            private bool initialized = false;
            /// <summary>
            /// Phase bits tested with a bitwise AND. NOT_PHASED marks the full initial pass and
            /// DATA_CHANGED marks a notification pass. Bit 0 gates one-time bindings (commands and
            /// L10n text), so a DATA_CHANGED pass (bit 30 only) skips them. 1 &lt;&lt; 31 is the
            /// int sign bit, which still works because the tests compare against zero.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            /// <summary>
            /// Each field is filled by Connect from the connection id in its name. Several elements
            /// take more than one binding: obj13 gets Visibility, IsEnabled, Command and Content,
            /// and obj30 gets Content, Visibility and Command.
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Border obj5;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj9;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj10;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj11;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj12;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj13;
            /// <summary>
            /// obj14 and obj15 are grids whose only binding is Visibility, from HasSavedRecording
            /// and Referrals.ShowAfterCall respectively.
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Grid obj14;
            private global::Microsoft.UI.Xaml.Controls.Grid obj15;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj16;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj17;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj18;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj19;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj20;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj21;
            /// <summary>
            /// obj22 receives Call.IsRunning and Call.ToggleCommand. obj23 receives Visibility from
            /// IsRunning, name and tooltip from RecordHelp, and ToggleRecordingCommand.
            /// </summary>
            private global::Dorlatix.App.Views.TranslateButton obj22;
            private global::Microsoft.UI.Xaml.Controls.Button obj23;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj24;
            /// <summary>
            /// obj25 takes Visibility from IsRecording, Text from RecordingClock and Foreground
            /// from Palette.Record. obj27 takes Visibility from Captions.IsEmpty and Text from
            /// CaptionsPlaceholder.
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj25;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj27;
            private global::Microsoft.UI.Xaml.Controls.ListView obj28;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj29;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj30;

            /// <summary>
            /// Owns all event subscriptions. It is created with a weak reference back to this
            /// object, so handlers held by the view models do not keep the bindings alive.
            /// </summary>
            private CallPanel_obj1_BindingsTracking bindingsTracking;

            /// <summary>
            /// Keyed by binding name, so queuing the same binding several times in one pass leaves
            /// one entry and the method runs once at CompleteUpdate.
            /// </summary>
            private delegate void InvokeFunctionDelegate(int phase);
            private System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();

            public CallPanel_obj1_Bindings()
            {
                bindingsTracking = new CallPanel_obj1_BindingsTracking(this);
            }

            // IComponentConnector
            public void Connect(int connectionId, object target)
            {
                // Only ids with bindings are stored here. Ids 1 to 4, 6 to 8 and 26 fall through
                // untouched. Ids 5 and 28 are also stored under their names by the panel's own
                // Connect.
                switch(connectionId)
                {
                case 5:
                    this.obj5 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 9:
                    this.obj9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 10:
                    this.obj10 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 11:
                    this.obj11 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 12:
                    this.obj12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 13:
                    this.obj13 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    break;
                case 14:
                    this.obj14 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 15:
                    this.obj15 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 16:
                    this.obj16 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 17:
                    this.obj17 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    break;
                case 18:
                    this.obj18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    break;
                case 19:
                    this.obj19 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 20:
                    this.obj20 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    break;
                case 21:
                    this.obj21 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    break;
                case 22:
                    this.obj22 = global::WinRT.CastExtensions.As<global::Dorlatix.App.Views.TranslateButton>(target);
                    break;
                case 23:
                    this.obj23 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    break;
                case 24:
                    this.obj24 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    break;
                case 25:
                    this.obj25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 27:
                    this.obj27 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 28:
                    this.obj28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                case 29:
                    this.obj29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 30:
                    this.obj30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    break;
                }
            }

            // IComponentConnector2
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // No element inside this scope needs its own connector, so null is returned for
                // every id.
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }


            // ICallPanel_Bindings
            public void Initialize()
            {
                // Repeated Loading or Activated calls after the first full pass do nothing until
                // StopTracking resets the flag.
                if (!this.initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                // NOT_PHASED makes every gate in the walk pass, so element values, commands, L10n
                // text and function bindings are all applied. The flag is set afterwards, so an
                // exception in the walk leaves the object uninitialized.
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }

            public void StopTracking()
            {
                // Unsubscribes from every tracked object and unregisters the IsWide callback. The
                // last written element values stay as they are.
                this.bindingsTracking.ReleaseAllListeners();
                this.initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                // This scope has no deferred elements, so any call with any id throws.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                // Listeners on the old root and its view models are dropped before the switch. A
                // null root then returns false and leaves dataRoot pointing at the old panel,
                // without subscriptions until the next Update.
                this.bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Dorlatix.App.Views.Main.CallPanel>(newDataRoot);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Behaves the same as Loading: it performs the one-time full update if it has not run
            /// yet.
            /// </summary>
            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }

            /// <summary>
            /// Attached to the root's Loading event in GetBindingConnector. This is what first
            /// fills the elements.
            /// </summary>
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }
            // Fields for each CallPanel.xaml `x:Bind`

            // CSharpXBFGen_ForEachDirectFieldCache
            private bool TryGet_ViewModel_ShowCaptions(out bool val)
            {
                global::Dorlatix.App.ViewModels.MainViewModel obj;
                if (this.TryGet_ViewModel(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.ShowCaptions;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectMethodCache
            private bool TryGet_ViewModel(out global::Dorlatix.App.ViewModels.MainViewModel val)
            {
                global::Dorlatix.App.Views.Main.CallPanel obj;
                if (this.TryGet_(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.ViewModel;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectStage1Cache
            //                              DependencySource
            private bool TryGet_(out global::Dorlatix.App.Views.Main.CallPanel val)
            {
                val = this.dataRoot;
                return true;
            }

            // CSharpXBFGen_ForEachDirectFieldCache
            private bool TryGet_ViewModel_Options_Captions(out bool val)
            {
                global::Dorlatix.App.ViewModels.OptionsViewModel obj;
                if (this.TryGet_ViewModel_Options(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.Captions;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectMethodCache
            private bool TryGet_ViewModel_Options(out global::Dorlatix.App.ViewModels.OptionsViewModel val)
            {
                global::Dorlatix.App.ViewModels.MainViewModel obj;
                if (this.TryGet_ViewModel(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.Options;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectFieldCache
            private bool TryGet_IsWide(out bool val)
            {
                global::Dorlatix.App.Views.Main.CallPanel obj;
                if (this.TryGet_(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.IsWide;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectFieldCache
            private bool TryGet_ViewModel_Call_StatusIsWarning(out bool val)
            {
                global::Dorlatix.App.ViewModels.CallViewModel obj;
                if (this.TryGet_ViewModel_Call(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.StatusIsWarning;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectMethodCache
            private bool TryGet_ViewModel_Call(out global::Dorlatix.App.ViewModels.CallViewModel val)
            {
                global::Dorlatix.App.ViewModels.MainViewModel obj;
                if (this.TryGet_ViewModel(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.Call;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectFieldCache
            private bool TryGet_ViewModel_Call_IsRecording(out bool val)
            {
                global::Dorlatix.App.ViewModels.CallViewModel obj;
                if (this.TryGet_ViewModel_Call(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.IsRecording;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectFieldCache
            private bool TryGet_ViewModel_Call_Captions_IsEmpty(out bool val)
            {
                global::Dorlatix.App.ViewModels.CaptionFeed obj;
                if (this.TryGet_ViewModel_Call_Captions(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.IsEmpty;
                        return true;
                    }
                }
                val = default;
                return false;
            }

            // CSharpXBFGen_ForEachDirectMethodCache
            private bool TryGet_ViewModel_Call_Captions(out global::Dorlatix.App.ViewModels.CaptionFeed val)
            {
                global::Dorlatix.App.ViewModels.CallViewModel obj;
                if (this.TryGet_ViewModel_Call(out obj))
                {
                    if (obj != null)
                    {
                        val = obj.Captions;
                        return true;
                    }
                }
                val = default;
                return false;
            }


            /// <summary>
            /// Needs all three inputs. If any path link is null it returns before calling
            /// CaptionsVisibility, so obj5 keeps its previous Visibility. For example,
            /// ShowCaptions=true, Options.Captions=false and IsWide=true yields
            /// Palette.Show(false).
            /// </summary>
            private void Invoke_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813(int phase)
            {
                bool val_callbackResult;
                if (!TryGet_ViewModel_ShowCaptions(out val_callbackResult))
                {
                    return;
                }
                bool val_callbackResult_1;
                if (!TryGet_ViewModel_Options_Captions(out val_callbackResult_1))
                {
                    return;
                }
                bool val_callbackResult_2;
                if (!TryGet_IsWide(out val_callbackResult_2))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility val = global::Dorlatix.App.Views.Main.CallPanel.CaptionsVisibility(val_callbackResult, val_callbackResult_1, val_callbackResult_2);
                // Recomputed on both full and notification passes, because its inputs change at
                // runtime.
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj5, val);
                }
            }
            /// <summary>
            /// Turns Call.StatusIsWarning into a brush through Palette.Hint and applies it as
            /// obj11's Foreground. obj11's Text and Visibility come from separate direct bindings.
            /// </summary>
            private void Invoke_Dorlatix_App_Views_Palette_M_Hint_3004245376(int phase)
            {
                bool val_callbackResult;
                if (!TryGet_ViewModel_Call_StatusIsWarning(out val_callbackResult))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Media.Brush val = global::Dorlatix.App.Views.Palette.Hint(val_callbackResult);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj11, val, null);
                }
            }
            /// <summary>
            /// The text lookup runs on each invocation, but the write happens only on a bit 0 or
            /// NOT_PHASED pass. This entry is only queued under that same mask, so in practice the
            /// button text is set once.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_3394144426(int phase)
            {
                string val = global::Dorlatix.App.Services.L10n.Get("Manage billing");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj13, val, null);
                }
            }
            /// <summary>
            /// Same one-time pattern as the other L10n bindings: the prompt text is written to
            /// obj16 during the full pass only.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_1329797189(int phase)
            {
                string val = global::Dorlatix.App.Services.L10n.Get("Good call? Give a friend 60 free minutes.");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj16, val, null);
                }
            }
            /// <summary>
            /// Sets the content of the share button obj17, whose Command comes from
            /// Referrals.ShareAfterCallCommand.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_869186573(int phase)
            {
                string val = global::Dorlatix.App.Services.L10n.Get("Share");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj17, val, null);
                }
            }
            /// <summary>
            /// One lookup serves two elements. Both dismiss buttons, obj18 for the referral prompt
            /// and obj21 for the saved recording, get the same automation name.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_1178588418(int phase)
            {
                global::System.String funcResult_Dorlatix_App_Services_L10n_M_Get_1178588418 = global::Dorlatix.App.Services.L10n.Get("Dismiss");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj18, funcResult_Dorlatix_App_Services_L10n_M_Get_1178588418, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj21, funcResult_Dorlatix_App_Services_L10n_M_Get_1178588418, null);
                }
            }
            /// <summary>
            /// Sets the content of obj20, whose Command is ViewModel.RevealSavedCommand.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_110356970(int phase)
            {
                string val = global::Dorlatix.App.Services.L10n.Get("Show in folder");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj20, val, null);
                }
            }
            /// <summary>
            /// A null Call or a missing value skips the write. Otherwise the single brush from
            /// Palette.Record is applied to both the icon obj24 and the clock text obj25, so they
            /// always share a color.
            /// </summary>
            private void Invoke_Dorlatix_App_Views_Palette_M_Record_664055283(int phase)
            {
                bool val_callbackResult;
                if (!TryGet_ViewModel_Call_IsRecording(out val_callbackResult))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Media.Brush val = global::Dorlatix.App.Views.Palette.Record(val_callbackResult);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(this.obj24, val, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj25, val, null);
                }
            }
            /// <summary>
            /// Used as the automation name of the caption list obj28. The next binding passes the
            /// same key to L10n.Upper for the visible header text obj29.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_3780620205(int phase)
            {
                global::System.String funcResult_Dorlatix_App_Services_L10n_M_Get_3780620205 = global::Dorlatix.App.Services.L10n.Get("Captions");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj28, funcResult_Dorlatix_App_Services_L10n_M_Get_3780620205, null);
                }
            }
            private void Invoke_Dorlatix_App_Services_L10n_M_Upper_3780620205(int phase)
            {
                string val = global::Dorlatix.App.Services.L10n.Upper("Captions");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj29, val, null);
                }
            }
            /// <summary>
            /// Content for obj30, the button that also takes ClearCaptionsCommand and a Visibility
            /// from Palette.Hide.
            /// </summary>
            private void Invoke_Dorlatix_App_Services_L10n_M_Get_613695225(int phase)
            {
                string val = global::Dorlatix.App.Services.L10n.Get("Clear");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj30, val, null);
                }
            }
            /// <summary>
            /// Follows Captions.IsEmpty, the same flag that shows the placeholder obj27, and passes
            /// it to Palette.Hide for obj30's Visibility.
            /// </summary>
            private void Invoke_Dorlatix_App_Views_Palette_M_Hide_2376061849(int phase)
            {
                bool val_callbackResult;
                if (!TryGet_ViewModel_Call_Captions_IsEmpty(out val_callbackResult))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility val = global::Dorlatix.App.Views.Palette.Hide(val_callbackResult);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj30, val);
                }
            }
            /// <summary>
            /// The queue is swapped for a fresh dictionary before iterating. This keeps any entry
            /// added while the methods run out of the enumeration in progress, which would
            /// otherwise throw, and leaves that entry for the next CompleteUpdate. The phase is
            /// forwarded so each Invoke applies its own gate.
            /// </summary>
            private void CompleteUpdate(int phase)
            {
                var updates = PendingFunctionBindings;
                PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();
                foreach (var item in updates.Values)
                {
                    item.Invoke(phase);
                }
            }

            private void Update_(global::Dorlatix.App.Views.Main.CallPanel obj, int phase)
            {
                // Listeners are attached before values are read, so a change raised during the
                // walk is not missed. With a null panel this only unregisters the old callback.
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel(obj.ViewModel, phase);
                        Update_IsWide(obj.IsWide, phase);
                    }
                }
                else
                {
                    // A null panel clears only the saved-recording text obj19 to an empty string.
                    // Every other element keeps its last value.
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // Fields for ViewModel
                        UpdateFallback_ViewModel(phase);
                    }
                }
                // Every function binding is queued here whatever the root state. A missing link
                // makes its Invoke return early, so nothing breaks when the panel or view model is
                // null.
                Update_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813(phase);
                Update_Dorlatix_App_Views_Palette_M_Hint_3004245376(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_3394144426(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_1329797189(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_869186573(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_1178588418(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_110356970(phase);
                Update_Dorlatix_App_Views_Palette_M_Record_664055283(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_3780620205(phase);
                Update_Dorlatix_App_Services_L10n_M_Upper_3780620205(phase);
                Update_Dorlatix_App_Services_L10n_M_Get_613695225(phase);
                Update_Dorlatix_App_Views_Palette_M_Hide_2376061849(phase);
                // Runs the queued function bindings once, after every direct value in the pass has
                // been written.
                CompleteUpdate(phase);
            }
            private void Update_ViewModel(global::Dorlatix.App.ViewModels.MainViewModel obj, int phase)
            {
                // Swaps the PropertyChanged subscription to this MainViewModel before its values
                // are read. A null value unsubscribes from the previous one.
                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_ShowCaptions(obj.ShowCaptions, phase);
                        Update_ViewModel_Options(obj.Options, phase);
                        Update_ViewModel_Call(obj.Call, phase);
                        Update_ViewModel_ShowStatusError(obj.ShowStatusError, phase);
                        Update_ViewModel_StatusErrorText(obj.StatusErrorText, phase);
                        Update_ViewModel_ShowStatusHint(obj.ShowStatusHint, phase);
                        Update_ViewModel_AccountActionsEnabled(obj.AccountActionsEnabled, phase);
                    }
                    // Account and the commands are one-time values: they are set on the full pass,
                    // and PropertyChanged_ViewModel has no cases for them, so replacing them later
                    // does not update the buttons.
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // Account
                        Update_ViewModel_Account(obj.Account, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // Referrals
                        Update_ViewModel_Referrals(obj.Referrals, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_ViewModel_RevealSavedCommand(obj.RevealSavedCommand, phase);
                    }
                }
                else
                {
                    // With no view model, only the saved-recording text is reset through the
                    // fallback chain. The function bindings find a null link and skip their
                    // writes.
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // Call
                        UpdateFallback_ViewModel_Call(phase);
                    }
                }
            }
            /// <summary>
            /// The value itself is ignored. Queuing CaptionsVisibility makes its Invoke re-read all
            /// three inputs through the TryGet chain.
            /// </summary>
            private void Update_ViewModel_ShowCaptions(bool obj, int phase)
            {

                // CSharpXBFGen_ForChild
                Update_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813(phase);
            }
            private void Update_ViewModel_Options(global::Dorlatix.App.ViewModels.OptionsViewModel obj, int phase)
            {
                // Subscribes to the new OptionsViewModel so a later Captions change re-queues
                // CaptionsVisibility. With a null Options nothing is queued from here, so during a
                // notification pass obj5 keeps its last Visibility.
                this.bindingsTracking.UpdateChildListeners_ViewModel_Options(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Options_Captions(obj.Captions, phase);
                    }
                }
                else
                {
                }
            }
            /// <summary>
            /// Like ShowCaptions, this only queues the shared CaptionsVisibility binding.
            /// </summary>
            private void Update_ViewModel_Options_Captions(bool obj, int phase)
            {

                // CSharpXBFGen_ForChild
                Update_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813(phase);
            }
            /// <summary>
            /// Reached from the full pass and from DependencyPropertyChanged_IsWide. In both cases
            /// the caption visibility is recomputed.
            /// </summary>
            private void Update_IsWide(bool obj, int phase)
            {
                Update_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813(phase);
            }

            private void Update_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813(int phase)
            {

                // Queued on full and notification passes alike. Three different inputs can queue
                // it in one pass, but the dictionary key keeps a single entry.
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813"] = Invoke_Dorlatix_App_Views_Main_CallPanel_M_CaptionsVisibility_3063831813;
                }
            }
            private void Update_ViewModel_Call(global::Dorlatix.App.ViewModels.CallViewModel obj, int phase)
            {
                // Subscribes to the new CallViewModel first, so its own notifications drive later
                // updates of every Call-level binding below.
                this.bindingsTracking.UpdateChildListeners_ViewModel_Call(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Call_CardFailed(obj.CardFailed, phase);
                        Update_ViewModel_Call_StatusIsWarning(obj.StatusIsWarning, phase);
                        Update_ViewModel_Call_StatusText(obj.StatusText, phase);
                        Update_ViewModel_Call_CardDeclinedText(obj.CardDeclinedText, phase);
                        Update_ViewModel_Call_ShowManageBilling(obj.ShowManageBilling, phase);
                        Update_ViewModel_Call_HasSavedRecording(obj.HasSavedRecording, phase);
                        Update_ViewModel_Call_LastSaved(obj.LastSaved, phase);
                    }
                    // Commands use the one-time gate. A notification pass reads them again, but
                    // the setter is skipped, so the first command instance stays bound.
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_ViewModel_Call_DismissSavedRecordingCommand(obj.DismissSavedRecordingCommand, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Call_IsRunning(obj.IsRunning, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_ViewModel_Call_ToggleCommand(obj.ToggleCommand, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Call_RecordHelp(obj.RecordHelp, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_ViewModel_Call_ToggleRecordingCommand(obj.ToggleRecordingCommand, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Call_IsRecording(obj.IsRecording, phase);
                        Update_ViewModel_Call_RecordingClock(obj.RecordingClock, phase);
                        Update_ViewModel_Call_Captions(obj.Captions, phase);
                        Update_ViewModel_Call_CaptionsPlaceholder(obj.CaptionsPlaceholder, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_ViewModel_Call_ClearCaptionsCommand(obj.ClearCaptionsCommand, phase);
                    }
                }
                else
                {
                    // A null Call clears obj19's text. The Visibility values set from Call flags
                    // keep their last state.
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // LastSaved
                        UpdateFallback_ViewModel_Call_LastSaved(phase);
                    }
                }
            }
            /// <summary>
            /// Converts the flag directly: true gives Visible and false gives Collapsed. Here the
            /// card-failure panel obj9 is shown or hidden.
            /// </summary>
            private void Update_ViewModel_Call_CardFailed(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Call_CardFailed_Cast_CardFailed_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_Call_CardFailed_Cast_CardFailed_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj9, obj);
                }
            }
            /// <summary>
            /// Shows or hides the error text obj10, whose Text comes from StatusErrorText.
            /// </summary>
            private void Update_ViewModel_ShowStatusError(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_ShowStatusError_Cast_ShowStatusError_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_ShowStatusError_Cast_ShowStatusError_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj10, obj);
                }
            }
            /// <summary>
            /// A null StatusErrorText becomes an empty string in the Text setter rather than
            /// leaving old text behind.
            /// </summary>
            private void Update_ViewModel_StatusErrorText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj10, obj, null);
                }
            }
            /// <summary>
            /// Controls the visibility of the status text obj11. Its color comes from the Hint
            /// binding and its text from Call.StatusText.
            /// </summary>
            private void Update_ViewModel_ShowStatusHint(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_ShowStatusHint_Cast_ShowStatusHint_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_ShowStatusHint_Cast_ShowStatusHint_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj11, obj);
                }
            }
            /// <summary>
            /// StatusIsWarning feeds only the Hint brush. Queuing re-reads it through the TryGet
            /// chain instead of using this parameter.
            /// </summary>
            private void Update_ViewModel_Call_StatusIsWarning(bool obj, int phase)
            {

                // CSharpXBFGen_ForChild
                Update_Dorlatix_App_Views_Palette_M_Hint_3004245376(phase);
            }
            private void Update_Dorlatix_App_Views_Palette_M_Hint_3004245376(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Hint_3004245376"] = Invoke_Dorlatix_App_Views_Palette_M_Hint_3004245376;
                }
            }
            private void Update_ViewModel_Call_StatusText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj11, obj, null);
                }
            }
            /// <summary>
            /// Text for obj12 inside the card-failure panel obj9.
            /// </summary>
            private void Update_ViewModel_Call_CardDeclinedText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj12, obj, null);
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_3394144426(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_3394144426"] = Invoke_Dorlatix_App_Services_L10n_M_Get_3394144426;
                }
            }
            /// <summary>
            /// The manage-billing button obj13 is shown or hidden by Call.ShowManageBilling but
            /// enabled by ViewModel.AccountActionsEnabled, so both must be true for a usable
            /// button.
            /// </summary>
            private void Update_ViewModel_Call_ShowManageBilling(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Call_ShowManageBilling_Cast_ShowManageBilling_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_Call_ShowManageBilling_Cast_ShowManageBilling_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj13, obj);
                }
            }
            private void Update_ViewModel_AccountActionsEnabled(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj13, obj);
                }
            }
            /// <summary>
            /// Account is not subscribed to, so OpenBillingPortalCommand is read once. A null
            /// Account leaves obj13 without a command.
            /// </summary>
            private void Update_ViewModel_Account(global::Dorlatix.App.ViewModels.AccountViewModel obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // OpenBillingPortalCommand
                        Update_ViewModel_Account_OpenBillingPortalCommand(obj.OpenBillingPortalCommand, phase);
                    }
                }
            }
            private void Update_ViewModel_Account_OpenBillingPortalCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj13, obj, null);
                }
            }
            /// <summary>
            /// Shows the saved-recording area obj14, whose text obj19 comes from LastSaved.Text.
            /// </summary>
            private void Update_ViewModel_Call_HasSavedRecording(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Call_HasSavedRecording_Cast_HasSavedRecording_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_Call_HasSavedRecording_Cast_HasSavedRecording_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj14, obj);
                }
            }
            /// <summary>
            /// Subscribes to the ReferralViewModel so ShowAfterCall changes reach obj15. Its two
            /// commands are bound once.
            /// </summary>
            private void Update_ViewModel_Referrals(global::Dorlatix.App.ViewModels.ReferralViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Referrals(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Referrals_ShowAfterCall(obj.ShowAfterCall, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // ShareAfterCallCommand
                        Update_ViewModel_Referrals_ShareAfterCallCommand(obj.ShareAfterCallCommand, phase);
                        Update_ViewModel_Referrals_DismissAfterCallCommand(obj.DismissAfterCallCommand, phase);
                    }
                }
                else
                {
                }
            }
            /// <summary>
            /// Shows or hides the referral prompt grid obj15 holding the text obj16 and buttons
            /// obj17 and obj18.
            /// </summary>
            private void Update_ViewModel_Referrals_ShowAfterCall(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Referrals_ShowAfterCall_Cast_ShowAfterCall_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            private void Update_ViewModel_Referrals_ShowAfterCall_Cast_ShowAfterCall_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj15, obj);
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_1329797189(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_1329797189"] = Invoke_Dorlatix_App_Services_L10n_M_Get_1329797189;
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_869186573(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_869186573"] = Invoke_Dorlatix_App_Services_L10n_M_Get_869186573;
                }
            }
            private void Update_ViewModel_Referrals_ShareAfterCallCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj17, obj, null);
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_1178588418(int phase)
            {

                // Both writes use the same key, so the second replaces the first and the shared
                // Dismiss name is still applied once per flush.
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_1178588418"] = Invoke_Dorlatix_App_Services_L10n_M_Get_1178588418;
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_1178588418"] = Invoke_Dorlatix_App_Services_L10n_M_Get_1178588418;
                }
            }
            private void Update_ViewModel_Referrals_DismissAfterCallCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj18, obj, null);
                }
            }
            /// <summary>
            /// A SavedRecording instance is not subscribed to, so a change to its Text is seen only
            /// when Call raises LastSaved or a full refresh runs. A null value clears obj19.
            /// </summary>
            private void Update_ViewModel_Call_LastSaved(global::Dorlatix.App.ViewModels.SavedRecording obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // Text
                        Update_ViewModel_Call_LastSaved_Text(obj.Text, phase);
                    }
                }
                else
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // Text
                        UpdateFallback_ViewModel_Call_LastSaved_Text(phase);
                    }
                }
            }
            private void Update_ViewModel_Call_LastSaved_Text(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj19, obj, null);
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_110356970(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_110356970"] = Invoke_Dorlatix_App_Services_L10n_M_Get_110356970;
                }
            }
            /// <summary>
            /// RevealSavedCommand comes from the main view model, while the neighbouring dismiss
            /// command on obj21 comes from Call.
            /// </summary>
            private void Update_ViewModel_RevealSavedCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj20, obj, null);
                }
            }
            private void Update_ViewModel_Call_DismissSavedRecordingCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj21, obj, null);
                }
            }
            /// <summary>
            /// One flag drives two elements: the record control obj23 is shown only while running,
            /// and the start/stop button obj22 receives IsRunning directly.
            /// </summary>
            private void Update_ViewModel_Call_IsRunning(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Call_IsRunning_Cast_IsRunning_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Dorlatix_App_Views_TranslateButton_IsRunning(this.obj22, obj);
                }
            }
            private void Update_ViewModel_Call_ToggleCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Dorlatix_App_Views_TranslateButton_Command(this.obj22, obj, null);
                }
            }
            /// <summary>
            /// The same text is used as the record button's automation name and its tooltip.
            /// </summary>
            private void Update_ViewModel_Call_RecordHelp(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj23, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj23, obj, null);
                }
            }
            private void Update_ViewModel_Call_IsRunning_Cast_IsRunning_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj23, obj);
                }
            }
            private void Update_ViewModel_Call_ToggleRecordingCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj23, obj, null);
                }
            }
            /// <summary>
            /// Updates the clock's visibility directly and queues the Record brush, so color and
            /// visibility follow the same flag.
            /// </summary>
            private void Update_ViewModel_Call_IsRecording(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Call_IsRecording_Cast_IsRecording_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }

                // CSharpXBFGen_ForChild
                Update_Dorlatix_App_Views_Palette_M_Record_664055283(phase);
            }
            private void Update_Dorlatix_App_Views_Palette_M_Record_664055283(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // Assigned twice under one key, so only one entry results and Record runs once
                    // per flush.
                    PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Record_664055283"] = Invoke_Dorlatix_App_Views_Palette_M_Record_664055283;
                    PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Record_664055283"] = Invoke_Dorlatix_App_Views_Palette_M_Record_664055283;
                }
            }
            private void Update_ViewModel_Call_IsRecording_Cast_IsRecording_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj25, obj);
                }
            }
            private void Update_ViewModel_Call_RecordingClock(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj25, obj, null);
                }
            }
            /// <summary>
            /// Subscribes to the new CaptionFeed. A null feed leaves obj27, obj28 and obj30 as they
            /// were and drops the old subscription.
            /// </summary>
            private void Update_ViewModel_Call_Captions(global::Dorlatix.App.ViewModels.CaptionFeed obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Call_Captions(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_ViewModel_Call_Captions_IsEmpty(obj.IsEmpty, phase);
                        Update_ViewModel_Call_Captions_Lines(obj.Lines, phase);
                    }
                }
                else
                {
                }
            }
            /// <summary>
            /// IsEmpty=true shows the placeholder obj27. The same flag is queued to Palette.Hide
            /// for the clear button obj30.
            /// </summary>
            private void Update_ViewModel_Call_Captions_IsEmpty(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // CSharpXBFGen_ForChild
                    Update_ViewModel_Call_Captions_IsEmpty_Cast_IsEmpty_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }

                // CSharpXBFGen_ForChild
                Update_Dorlatix_App_Views_Palette_M_Hide_2376061849(phase);
            }
            private void Update_ViewModel_Call_Captions_IsEmpty_Cast_IsEmpty_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj27, obj);
                }
            }
            private void Update_ViewModel_Call_CaptionsPlaceholder(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj27, obj, null);
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_3780620205(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_3780620205"] = Invoke_Dorlatix_App_Services_L10n_M_Get_3780620205;
                }
            }
            /// <summary>
            /// Tracks the collection before assigning it, then hands the collection instance itself
            /// to the list as ItemsSource.
            /// </summary>
            private void Update_ViewModel_Call_Captions_Lines(System.Collections.ObjectModel.ObservableCollection<global::Dorlatix.App.ViewModels.CaptionLine> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Call_Captions_Lines(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj28, obj, null);
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Upper_3780620205(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Upper_3780620205"] = Invoke_Dorlatix_App_Services_L10n_M_Upper_3780620205;
                }
            }
            private void Update_Dorlatix_App_Services_L10n_M_Get_613695225(int phase)
            {

                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_613695225"] = Invoke_Dorlatix_App_Services_L10n_M_Get_613695225;
                }
            }
            private void Update_Dorlatix_App_Views_Palette_M_Hide_2376061849(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Hide_2376061849"] = Invoke_Dorlatix_App_Views_Palette_M_Hide_2376061849;
                }
            }
            private void Update_ViewModel_Call_ClearCaptionsCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj30, obj, null);
                }
            }

            // CSharpXBFGen_ForChildField
            private void UpdateFallback_ViewModel(int phase)
            {
                // The fallback chain steps down from ViewModel through Call and LastSaved to the
                // single element, obj19, that has a fallback value.
                UpdateFallback_ViewModel_Call(phase);
            }
            // CSharpXBFGen_ForChildField
            private void UpdateFallback_ViewModel_Call(int phase)
            {
                UpdateFallback_ViewModel_Call_LastSaved(phase);
            }
            // CSharpXBFGen_ForChildField
            private void UpdateFallback_ViewModel_Call_LastSaved(int phase)
            {
                UpdateFallback_ViewModel_Call_LastSaved_Text(phase);
            }
            private void UpdateFallback_ViewModel_Call_LastSaved_Text(int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // Writes an empty string, so the saved-recording text never shows a value from
                    // a view model that is gone.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj19, "", null);
                }
            }

            /// <summary>
            /// Keeps every subscription the bindings need and turns notifications into Update_
            /// calls. The cache fields remember which instance is subscribed at each level, so a
            /// replaced object is unsubscribed before the new one is hooked.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class CallPanel_obj1_BindingsTracking
            {
                /// <summary>
                /// Weak so the view models' handler lists, which hold this tracker, do not keep the
                /// bindings object alive.
                /// </summary>
                private System.WeakReference<CallPanel_obj1_Bindings> weakRefToBindingObj;

                // CallPanel_obj1_Bindings.XamlBindingTracking.DependencyPropertyListeners
                public long tokenDPC_IsWide;

                // CallPanel_obj1_Bindings.XamlBindingTracking.EventPropertyListeners
                // CallPanel_obj1_Bindings.XamlBindingTracking.DelegatePropertyListeners
                // CallPanel_obj1_Bindings.XamlBindingTracking.ChildListeners
                public global::Dorlatix.App.ViewModels.MainViewModel cache_ViewModel = null;
                /// <summary>
                /// One cache per observed level. Each is compared by reference before
                /// resubscribing, so passing the same instance twice never adds a second handler.
                /// </summary>
                public global::Dorlatix.App.ViewModels.OptionsViewModel cache_ViewModel_Options = null;
                public global::Dorlatix.App.ViewModels.CallViewModel cache_ViewModel_Call = null;
                public global::Dorlatix.App.ViewModels.ReferralViewModel cache_ViewModel_Referrals = null;
                public global::Dorlatix.App.ViewModels.CaptionFeed cache_ViewModel_Call_Captions = null;
                public System.Collections.ObjectModel.ObservableCollection<global::Dorlatix.App.ViewModels.CaptionLine> cache_ViewModel_Call_Captions_Lines = null;



                public CallPanel_obj1_BindingsTracking(CallPanel_obj1_Bindings obj)
                {
                    this.weakRefToBindingObj = new System.WeakReference<CallPanel_obj1_Bindings>(obj);
                }



                /// <summary>
                /// Once the bindings object has been collected, the weak reference is dropped and
                /// every listener is released, so later events from the view models stop reaching
                /// this tracker.
                /// </summary>
                public CallPanel_obj1_Bindings TryGetBindingObject()
                {
                    CallPanel_obj1_Bindings bindingObj = null;
                    if (this.weakRefToBindingObj != null)
                    {
                        this.weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj is null)
                        {
                            this.weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }
                /// <summary>
                /// Passing null to each level unregisters the IsWide callback and unsubscribes all
                /// six observable objects.
                /// </summary>
                public void ReleaseAllListeners()
                {
                    this.UpdateChildListeners_(null);
                    this.UpdateChildListeners_ViewModel(null);
                    this.UpdateChildListeners_ViewModel_Options(null);
                    this.UpdateChildListeners_ViewModel_Call(null);
                    this.UpdateChildListeners_ViewModel_Referrals(null);
                    this.UpdateChildListeners_ViewModel_Call_Captions(null);
                    this.UpdateChildListeners_ViewModel_Call_Captions_Lines(null);
                }
                // DataRoot
                // CallPanel.CallPanel_obj1_BindingsTracking


                public void DependencyPropertyChanged_IsWide(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // IsWide is read from the sender rather than from dataRoot. A sender that is
                    // not a CallPanel skips the value step, but the queue is still flushed.
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        var castedSender = sender as global::Dorlatix.App.Views.Main.CallPanel;
                        if (castedSender != null)
                        {
                            bindingObj.Update_IsWide(castedSender.IsWide, DATA_CHANGED);
                        }
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Unlike the other levels this one has no same-instance check: any call
                /// unregisters from the current root, and a non-null panel is re-registered and
                /// becomes dataRoot. The returned token is kept so the next call can unregister it.
                /// </summary>
                public void UpdateChildListeners_(global::Dorlatix.App.Views.Main.CallPanel obj)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        // CSharpXBFGen_RefreshListenersChildRoot 
                        if (bindingObj.dataRoot != null)
                        {
                            bindingObj.dataRoot.UnregisterPropertyChangedCallback(global::Dorlatix.App.Views.Main.CallPanel.IsWideProperty, tokenDPC_IsWide);
                        }
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            tokenDPC_IsWide = obj.RegisterPropertyChangedCallback(global::Dorlatix.App.Views.Main.CallPanel.IsWideProperty, DependencyPropertyChanged_IsWide);
                        }
                    }                }

                /// <summary>
                /// A null or empty property name means all properties changed, so every tracked
                /// ViewModel property is refreshed. A named change refreshes one branch, and names
                /// not listed are ignored. For example, "ShowCaptions" queues CaptionsVisibility
                /// and the final CompleteUpdate runs it.
                /// </summary>
                public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        var castedSender = sender as global::Dorlatix.App.ViewModels.MainViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (castedSender != null)
                            {
                                // ViewModel.ShowCaptions
                                bindingObj.Update_ViewModel_ShowCaptions(castedSender.ShowCaptions, DATA_CHANGED);
                                // ViewModel.Options
                                bindingObj.Update_ViewModel_Options(castedSender.Options, DATA_CHANGED);
                                // ViewModel.Call
                                bindingObj.Update_ViewModel_Call(castedSender.Call, DATA_CHANGED);
                                // ViewModel.ShowStatusError
                                bindingObj.Update_ViewModel_ShowStatusError(castedSender.ShowStatusError, DATA_CHANGED);
                                // ViewModel.StatusErrorText
                                bindingObj.Update_ViewModel_StatusErrorText(castedSender.StatusErrorText, DATA_CHANGED);
                                // ViewModel.ShowStatusHint
                                bindingObj.Update_ViewModel_ShowStatusHint(castedSender.ShowStatusHint, DATA_CHANGED);
                                // ViewModel.AccountActionsEnabled
                                bindingObj.Update_ViewModel_AccountActionsEnabled(castedSender.AccountActionsEnabled, DATA_CHANGED);
                                // ViewModel.Referrals
                                bindingObj.Update_ViewModel_Referrals(castedSender.Referrals, DATA_CHANGED);
                            }
                            else
                            {
                                // If the sender is not a MainViewModel, the saved-recording text
                                // is cleared as if Call were null.
                                bindingObj.UpdateFallback_ViewModel_Call(DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "ShowCaptions":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_ShowCaptions(castedSender.ShowCaptions, DATA_CHANGED);
                                    }
                                    break;
                                case "Options":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Options(castedSender.Options, DATA_CHANGED);
                                    }
                                    break;
                                case "Call":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Call
                                        bindingObj.Update_ViewModel_Call(castedSender.Call, DATA_CHANGED);
                                    }
                                    else
                                    {
                                        bindingObj.UpdateFallback_ViewModel_Call(DATA_CHANGED);
                                    }
                                    break;
                                case "ShowStatusError":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_ShowStatusError(castedSender.ShowStatusError, DATA_CHANGED);
                                    }
                                    break;
                                case "StatusErrorText":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_StatusErrorText(castedSender.StatusErrorText, DATA_CHANGED);
                                    }
                                    break;
                                case "ShowStatusHint":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_ShowStatusHint(castedSender.ShowStatusHint, DATA_CHANGED);
                                    }
                                    break;
                                case "AccountActionsEnabled":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_AccountActionsEnabled(castedSender.AccountActionsEnabled, DATA_CHANGED);
                                    }
                                    break;
                                case "Referrals":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Referrals
                                        bindingObj.Update_ViewModel_Referrals(castedSender.Referrals, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Flushed for every notification, including ignored property names, so
                        // anything queued above is applied before the handler returns.
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Unsubscribes the old instance before subscribing the new one. A null value only
                /// unsubscribes.
                /// </summary>
                public void UpdateChildListeners_ViewModel(global::Dorlatix.App.ViewModels.MainViewModel obj)
                {
                    if (obj != cache_ViewModel)
                    {
                        if (cache_ViewModel != null)
                        {
                            cache_ViewModel.PropertyChanged -= PropertyChanged_ViewModel;
                            cache_ViewModel = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel = obj;
                            obj.PropertyChanged += PropertyChanged_ViewModel;
                        }
                    }
                }
                /// <summary>
                /// Options has a single tracked property, Captions. An empty name or "Captions"
                /// both re-queue the caption visibility binding.
                /// </summary>
                public void PropertyChanged_ViewModel_Options(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        var castedSender = sender as global::Dorlatix.App.ViewModels.OptionsViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (castedSender != null)
                            {
                                // ViewModel.Options.Captions
                                bindingObj.Update_ViewModel_Options_Captions(castedSender.Captions, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "Captions":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Options.Captions
                                        bindingObj.Update_ViewModel_Options_Captions(castedSender.Captions, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                public void UpdateChildListeners_ViewModel_Options(global::Dorlatix.App.ViewModels.OptionsViewModel obj)
                {
                    if (obj != cache_ViewModel_Options)
                    {
                        if (cache_ViewModel_Options != null)
                        {
                            cache_ViewModel_Options.PropertyChanged -= PropertyChanged_ViewModel_Options;
                            cache_ViewModel_Options = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Options = obj;
                            obj.PropertyChanged += PropertyChanged_ViewModel_Options;
                        }
                    }
                }
                /// <summary>
                /// Covers every Call property with a value binding. Command properties have no
                /// case, so replacing a command on Call does not rebind its button.
                /// </summary>
                public void PropertyChanged_ViewModel_Call(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        var castedSender = sender as global::Dorlatix.App.ViewModels.CallViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (castedSender != null)
                            {
                                // ViewModel.Call.CardFailed
                                bindingObj.Update_ViewModel_Call_CardFailed(castedSender.CardFailed, DATA_CHANGED);
                                // ViewModel.Call.StatusIsWarning
                                bindingObj.Update_ViewModel_Call_StatusIsWarning(castedSender.StatusIsWarning, DATA_CHANGED);
                                // ViewModel.Call.StatusText
                                bindingObj.Update_ViewModel_Call_StatusText(castedSender.StatusText, DATA_CHANGED);
                                // ViewModel.Call.CardDeclinedText
                                bindingObj.Update_ViewModel_Call_CardDeclinedText(castedSender.CardDeclinedText, DATA_CHANGED);
                                // ViewModel.Call.ShowManageBilling
                                bindingObj.Update_ViewModel_Call_ShowManageBilling(castedSender.ShowManageBilling, DATA_CHANGED);
                                // ViewModel.Call.HasSavedRecording
                                bindingObj.Update_ViewModel_Call_HasSavedRecording(castedSender.HasSavedRecording, DATA_CHANGED);
                                // ViewModel.Call.LastSaved
                                bindingObj.Update_ViewModel_Call_LastSaved(castedSender.LastSaved, DATA_CHANGED);
                                // ViewModel.Call.IsRunning
                                bindingObj.Update_ViewModel_Call_IsRunning(castedSender.IsRunning, DATA_CHANGED);
                                // ViewModel.Call.RecordHelp
                                bindingObj.Update_ViewModel_Call_RecordHelp(castedSender.RecordHelp, DATA_CHANGED);
                                // ViewModel.Call.IsRecording
                                bindingObj.Update_ViewModel_Call_IsRecording(castedSender.IsRecording, DATA_CHANGED);
                                // ViewModel.Call.RecordingClock
                                bindingObj.Update_ViewModel_Call_RecordingClock(castedSender.RecordingClock, DATA_CHANGED);
                                // ViewModel.Call.Captions
                                bindingObj.Update_ViewModel_Call_Captions(castedSender.Captions, DATA_CHANGED);
                                // ViewModel.Call.CaptionsPlaceholder
                                bindingObj.Update_ViewModel_Call_CaptionsPlaceholder(castedSender.CaptionsPlaceholder, DATA_CHANGED);
                            }
                            else
                            {
                                // A sender of the wrong type clears only the saved-recording text.
                                bindingObj.UpdateFallback_ViewModel_Call_LastSaved(DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "CardFailed":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_CardFailed(castedSender.CardFailed, DATA_CHANGED);
                                    }
                                    break;
                                case "StatusIsWarning":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_StatusIsWarning(castedSender.StatusIsWarning, DATA_CHANGED);
                                    }
                                    break;
                                case "StatusText":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_StatusText(castedSender.StatusText, DATA_CHANGED);
                                    }
                                    break;
                                case "CardDeclinedText":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_CardDeclinedText(castedSender.CardDeclinedText, DATA_CHANGED);
                                    }
                                    break;
                                case "ShowManageBilling":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_ShowManageBilling(castedSender.ShowManageBilling, DATA_CHANGED);
                                    }
                                    break;
                                case "HasSavedRecording":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_HasSavedRecording(castedSender.HasSavedRecording, DATA_CHANGED);
                                    }
                                    break;
                                case "LastSaved":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Call.LastSaved
                                        bindingObj.Update_ViewModel_Call_LastSaved(castedSender.LastSaved, DATA_CHANGED);
                                    }
                                    else
                                    {
                                        bindingObj.UpdateFallback_ViewModel_Call_LastSaved(DATA_CHANGED);
                                    }
                                    break;
                                case "IsRunning":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_IsRunning(castedSender.IsRunning, DATA_CHANGED);
                                    }
                                    break;
                                case "RecordHelp":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_RecordHelp(castedSender.RecordHelp, DATA_CHANGED);
                                    }
                                    break;
                                case "IsRecording":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_IsRecording(castedSender.IsRecording, DATA_CHANGED);
                                    }
                                    break;
                                case "RecordingClock":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_RecordingClock(castedSender.RecordingClock, DATA_CHANGED);
                                    }
                                    break;
                                // Replacing Call.Captions moves the subscription to the new feed
                                // and rebinds obj27, obj28 and obj30 to it.
                                case "Captions":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Call.Captions
                                        bindingObj.Update_ViewModel_Call_Captions(castedSender.Captions, DATA_CHANGED);
                                    }
                                    break;
                                case "CaptionsPlaceholder":
                                    if (castedSender != null)
                                    {
                                        bindingObj.Update_ViewModel_Call_CaptionsPlaceholder(castedSender.CaptionsPlaceholder, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                public void UpdateChildListeners_ViewModel_Call(global::Dorlatix.App.ViewModels.CallViewModel obj)
                {
                    if (obj != cache_ViewModel_Call)
                    {
                        if (cache_ViewModel_Call != null)
                        {
                            cache_ViewModel_Call.PropertyChanged -= PropertyChanged_ViewModel_Call;
                            cache_ViewModel_Call = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Call = obj;
                            obj.PropertyChanged += PropertyChanged_ViewModel_Call;
                        }
                    }
                }
                /// <summary>
                /// Only ShowAfterCall is followed. The share and dismiss commands keep the
                /// instances bound during the full pass.
                /// </summary>
                public void PropertyChanged_ViewModel_Referrals(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        var castedSender = sender as global::Dorlatix.App.ViewModels.ReferralViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (castedSender != null)
                            {
                                // ViewModel.Referrals.ShowAfterCall
                                bindingObj.Update_ViewModel_Referrals_ShowAfterCall(castedSender.ShowAfterCall, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "ShowAfterCall":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Referrals.ShowAfterCall
                                        bindingObj.Update_ViewModel_Referrals_ShowAfterCall(castedSender.ShowAfterCall, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                public void UpdateChildListeners_ViewModel_Referrals(global::Dorlatix.App.ViewModels.ReferralViewModel obj)
                {
                    if (obj != cache_ViewModel_Referrals)
                    {
                        if (cache_ViewModel_Referrals != null)
                        {
                            cache_ViewModel_Referrals.PropertyChanged -= PropertyChanged_ViewModel_Referrals;
                            cache_ViewModel_Referrals = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Referrals = obj;
                            obj.PropertyChanged += PropertyChanged_ViewModel_Referrals;
                        }
                    }
                }
                /// <summary>
                /// Handles both feed properties. A new Lines collection becomes the list's
                /// ItemsSource and takes over the collection subscriptions.
                /// </summary>
                public void PropertyChanged_ViewModel_Call_Captions(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        var castedSender = sender as global::Dorlatix.App.ViewModels.CaptionFeed;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (castedSender != null)
                            {
                                // ViewModel.Call.Captions.IsEmpty
                                bindingObj.Update_ViewModel_Call_Captions_IsEmpty(castedSender.IsEmpty, DATA_CHANGED);
                                // ViewModel.Call.Captions.Lines
                                bindingObj.Update_ViewModel_Call_Captions_Lines(castedSender.Lines, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "IsEmpty":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Call.Captions.IsEmpty
                                        bindingObj.Update_ViewModel_Call_Captions_IsEmpty(castedSender.IsEmpty, DATA_CHANGED);
                                    }
                                    break;
                                case "Lines":
                                    if (castedSender != null)
                                    {
                                        // ViewModel.Call.Captions.Lines
                                        bindingObj.Update_ViewModel_Call_Captions_Lines(castedSender.Lines, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                public void UpdateChildListeners_ViewModel_Call_Captions(global::Dorlatix.App.ViewModels.CaptionFeed obj)
                {
                    if (obj != cache_ViewModel_Call_Captions)
                    {
                        if (cache_ViewModel_Call_Captions != null)
                        {
                            cache_ViewModel_Call_Captions.PropertyChanged -= PropertyChanged_ViewModel_Call_Captions;
                            cache_ViewModel_Call_Captions = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Call_Captions = obj;
                            obj.PropertyChanged += PropertyChanged_ViewModel_Call_Captions;
                        }
                    }
                }
                /// <summary>
                /// Neither collection handler rebinds ItemsSource. They only flush pending function
                /// bindings, and in the flows shown every queuing path already ends in
                /// CompleteUpdate, so there is usually nothing left to run.
                /// </summary>
                public void PropertyChanged_ViewModel_Call_Captions_Lines(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                // ViewModel.Call.Captions.Lines
                public void CollectionChanged_ViewModel_Call_Captions_Lines(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    CallPanel_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        bindingObj.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// ObservableCollection exposes PropertyChanged publicly only through
                /// INotifyPropertyChanged, which is why the cast is needed to attach and detach
                /// that handler. CollectionChanged is public and used directly.
                /// </summary>
                public void UpdateChildListeners_ViewModel_Call_Captions_Lines(System.Collections.ObjectModel.ObservableCollection<global::Dorlatix.App.ViewModels.CaptionLine> obj)
                {
                    if (obj != cache_ViewModel_Call_Captions_Lines)
                    {
                        if (cache_ViewModel_Call_Captions_Lines != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel_Call_Captions_Lines).PropertyChanged -= PropertyChanged_ViewModel_Call_Captions_Lines;
                            cache_ViewModel_Call_Captions_Lines.CollectionChanged -= CollectionChanged_ViewModel_Call_Captions_Lines;
                            cache_ViewModel_Call_Captions_Lines = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Call_Captions_Lines = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_Call_Captions_Lines;
                            obj.CollectionChanged += CollectionChanged_ViewModel_Call_Captions_Lines;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Contract for a scope that can report whether it owns a connection id and accept a
        /// connector for one. Parent is held as a WeakReference.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        interface ICallPanel_BindingsScopeConnector
        {
            System.WeakReference Parent { get; set; }
            bool ContainsElement(int connectionId);
            void RegisterForElementConnection(int connectionId, global::Microsoft.UI.Xaml.Markup.IComponentConnector connector);
        }

        /// <summary>
        /// The operations the panel's Bindings field exposes: Initialize for the first full pass,
        /// Update to force one, StopTracking to drop listeners, and DisconnectUnloadedObject, which
        /// this panel's bindings reject.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private interface ICallPanel_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        /// <summary>
        /// Setters that write one property each. Setters taking targetNullValue substitute it only
        /// when the value is null and a fallback string exists. Every call site here passes null,
        /// so values pass through unchanged except TextBlock.Text.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static class XamlBindingSetters
        {
            /// <summary>
            /// Visibility, IsEnabled and IsRunning are value types, so these setters have no null
            /// handling.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
            {
                obj.Visibility = value;
            }
            /// <summary>
            /// Null text becomes String.Empty. For example, a null StatusText with no fallback
            /// clears obj11 instead of leaving older text.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Text = value ?? global::System.String.Empty;
            }
            /// <summary>
            /// A fallback string would be converted to a Brush through
            /// XamlBindingHelper.ConvertValue. With a null fallback, a null brush is assigned as
            /// is.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::Microsoft.UI.Xaml.Media.Brush value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Foreground = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, global::System.Object value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                obj.Content = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(global::Microsoft.UI.Xaml.Controls.Control obj, bool value)
            {
                obj.IsEnabled = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase obj, global::System.Windows.Input.ICommand value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Windows.Input.ICommand) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Windows.Input.ICommand), targetNullValue);
                }
                obj.Command = value;
            }
            /// <summary>
            /// Attached property setter. It can target any DependencyObject, which lets one lookup
            /// name both obj18 and obj21.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(global::Microsoft.UI.Xaml.DependencyObject obj, global::System.String value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(obj, value);
            }
            public static void Set_Dorlatix_App_Views_TranslateButton_IsRunning(global::Dorlatix.App.Views.TranslateButton obj, bool value)
            {
                obj.IsRunning = value;
            }
            /// <summary>
            /// Sets the custom TranslateButton's Command the same way as ButtonBase.Command, with
            /// the same optional string fallback.
            /// </summary>
            public static void Set_Dorlatix_App_Views_TranslateButton_Command(global::Dorlatix.App.Views.TranslateButton obj, global::System.Windows.Input.ICommand value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Windows.Input.ICommand) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Windows.Input.ICommand), targetNullValue);
                }
                obj.Command = value;
            }
            /// <summary>
            /// ToolTip accepts any object, so RecordHelp's string is set directly as the tooltip
            /// content.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(global::Microsoft.UI.Xaml.DependencyObject obj, global::System.Object value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(obj, value);
            }
            public static void Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(global::Microsoft.UI.Xaml.Controls.IconElement obj, global::Microsoft.UI.Xaml.Media.Brush value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Foreground = value;
            }
            /// <summary>
            /// ItemsSource takes the collection instance itself. Later Lines changes arrive through
            /// a new assignment from Update_ViewModel_Call_Captions_Lines.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(global::Microsoft.UI.Xaml.Controls.ItemsControl obj, global::System.Object value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                obj.ItemsSource = value;
            }
        }

        /// <summary>
        /// The flag is set before loading, so a nested or repeated call returns at once.
        /// LoadComponent parses the markup at the ms-appx address, and the loader calls Connect and
        /// GetBindingConnector back for tagged elements.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/Main/CallPanel.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// Stores the named elements by id. Binding targets with ids such as 9 to 25 are ignored
        /// here because the bindings object's Connect receives them. Setting _contentLoaded here
        /// also marks the content as loaded when markup is connected without InitializeComponent.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 2:
                this.FillRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 3:
                this.Narrow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.VisualState>(target);
                break;
            case 4:
                this.Wide = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.VisualState>(target);
                break;
            case 5:
                this.Captions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 6:
                this.StartStop = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 7:
                this.Saved = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 8:
                this.Status = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 26:
                this.CaptionsBody = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 28:
                this.CaptionsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            }
            this._contentLoaded = true;
        }

        ///<param name='connectionId'>Unique identifier indicating what element should be connected.</param>
        ///<param name='target'>
        /// Object for which to retrieve the connector, if it exists.
        ///</param>
        ///<returns>Connector that provides nested data if available.</returns>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;


            // Id 1 is the root UserControl. A single bindings object is created for it, bound to
            // this panel as data root, kept in Bindings, and hooked to Loading, which later runs
            // the first full update.
            if (connectionId == 1)
            {
                global::Microsoft.UI.Xaml.Controls.UserControl element1 = (global::Microsoft.UI.Xaml.Controls.UserControl)target;
                CallPanel_obj1_Bindings bindings = new CallPanel_obj1_Bindings();
                returnValue = bindings;
                bindings.SetDataRoot(this);
                this.Bindings = bindings;
                element1.Loading += bindings.Loading;
            }
            // The loader uses the returned connector to deliver the bound elements to
            // CallPanel_obj1_Bindings.Connect. Other ids get null.
            return returnValue;
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsWideProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
                        nameof(IsWide),
                        typeof(global::System.Boolean),
                        typeof(global::Dorlatix.App.Views.Main.CallPanel),
                        new global::Microsoft.UI.Xaml.PropertyMetadata(false, OnIsWideChanged));
    }
}
