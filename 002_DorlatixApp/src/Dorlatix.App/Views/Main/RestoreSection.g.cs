namespace Dorlatix.App.Views.Main;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Windows.UI;
using WinRT;
using Palette = Dorlatix.App.Views.Palette;

[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
[global::WinRT.WinRTExposedType(typeof(global::WinRT.DorlatixVtableClasses.Dorlatix_App_Views_Main_RestoreSectionWinRTTypeDetails))]
public sealed partial class RestoreSection : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    private global::Microsoft.UI.Xaml.Controls.TextBox EmailBox;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    private global::Microsoft.UI.Xaml.Controls.TextBox CodeBox;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    private bool _contentLoaded;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    private IRestoreSection_Bindings Bindings;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/Main/RestoreSection.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void Connect(int connectionId, object target)
    {
        switch(connectionId)
        {
            case 9:
            {
                this.EmailBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
            }
            break;
            case 10:
            {
                global::Microsoft.UI.Xaml.Controls.Button sendButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                sendButton.Click += this.OnSendClick;
            }
            break;
            case 11:
            {
                this.CodeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
            }
            break;
            case 12:
            {
                global::Microsoft.UI.Xaml.Controls.Button restoreButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                restoreButton.Click += this.OnRestoreClick;
            }
            break;
            default:
                break;
        }
        this._contentLoaded = true;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
        switch(connectionId)
        {
            case 1:
            {
                global::Microsoft.UI.Xaml.Controls.UserControl element1 = (global::Microsoft.UI.Xaml.Controls.UserControl)target;
                RestoreSection_obj1_Bindings bindings = new RestoreSection_obj1_Bindings();
                returnValue = bindings;
                bindings.SetDataRoot(this);
                this.Bindings = bindings;
                element1.Loading += bindings.Loading;
            }
            break;
        }
        return returnValue;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    private static class XamlBindingSetters
    {
        public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, object value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(object), targetNullValue);
            }
            obj.Content = value;
        }
        public static void Set_Microsoft_UI_Xaml_Automation_AutomationProperties_AutomationId(global::Microsoft.UI.Xaml.DependencyObject obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = targetNullValue;
            }
            global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(obj, value);
        }
        public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
        {
            obj.Visibility = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase obj, global::System.Windows.Input.ICommand value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = (global::System.Windows.Input.ICommand) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Windows.Input.ICommand), targetNullValue);
            }
            obj.Command = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = targetNullValue;
            }
            obj.Text = value ?? global::System.String.Empty;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(global::Microsoft.UI.Xaml.Controls.TextBox obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = targetNullValue;
            }
            obj.PlaceholderText = value ?? global::System.String.Empty;
        }
        public static void Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(global::Microsoft.UI.Xaml.DependencyObject obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = targetNullValue;
            }
            global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(obj, value);
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBox_Text(global::Microsoft.UI.Xaml.Controls.TextBox obj, string value, string targetNullValue)
        {
            if (value == null && targetNullValue != null)
            {
                value = targetNullValue;
            }
            obj.Text = value ?? global::System.String.Empty;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(global::Microsoft.UI.Xaml.Controls.Control obj, bool value)
        {
            obj.IsEnabled = value;
        }
    };

    public static readonly Microsoft.UI.Xaml.DependencyProperty AccountProperty = Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(Account),
                typeof(Dorlatix.App.ViewModels.AccountViewModel),
                typeof(global::Dorlatix.App.Views.Main.RestoreSection),
                new Microsoft.UI.Xaml.PropertyMetadata(default(Dorlatix.App.ViewModels.AccountViewModel), (DependencyObject d, DependencyPropertyChangedEventArgs _) => ((global::Dorlatix.App.Views.Main.RestoreSection)d).Bindings.Update()));


    public Dorlatix.App.ViewModels.AccountViewModel Account
    {
        get
        {
            return (Dorlatix.App.ViewModels.AccountViewModel) this.GetValue(AccountProperty) ;
        }
        set
        {
            this.SetValue(AccountProperty, value);
        }
    }

    public static readonly Microsoft.UI.Xaml.DependencyProperty LinkIdProperty = Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(LinkId),
                typeof(string),
                typeof(global::Dorlatix.App.Views.Main.RestoreSection),
                new Microsoft.UI.Xaml.PropertyMetadata("Restore.Open"));


    public string LinkId
    {
        get
        {
            return (string) this.GetValue(LinkIdProperty) ;
        }
        set
        {
            this.SetValue(LinkIdProperty, value);
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.DorlatixVtableClasses.Dorlatix_App_Views_Main_ReferralPanel_ReferralPanel_obj1_BindingsWinRTTypeDetails))]
    private class RestoreSection_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Dorlatix.App.Views.Main.RestoreSection.IRestoreSection_Bindings
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
        private delegate void InvokeFunctionDelegate(global::System.Int32 phase);

        private Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new Dictionary<string, InvokeFunctionDelegate>();
        private global::Dorlatix.App.Views.Main.RestoreSection dataRoot;
        private bool initialized = false;
        private const int NOT_PHASED = (1 << 31);
        private const int DATA_CHANGED = (1 << 30);

        private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj2;
        private global::Microsoft.UI.Xaml.Controls.StackPanel obj3;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj4;
        private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj5;
        private global::Microsoft.UI.Xaml.Controls.Grid obj6;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj7;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj8;
        private global::Microsoft.UI.Xaml.Controls.TextBox obj9;
        private global::Microsoft.UI.Xaml.Controls.Button obj10;
        private global::Microsoft.UI.Xaml.Controls.TextBox obj11;
        private global::Microsoft.UI.Xaml.Controls.Button obj12;
        private global::Dorlatix.App.Views.Main.RestoreSection.RestoreSection_obj1_Bindings.RestoreSection_obj1_BindingsTracking bindingsTracking;
        
        public RestoreSection_obj1_Bindings()
        {
            this.bindingsTracking = new global::Dorlatix.App.Views.Main.RestoreSection.RestoreSection_obj1_Bindings.RestoreSection_obj1_BindingsTracking(this);
        }

        // IComponentConnector

        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 2:
                {
                    this.obj2 = (global::Microsoft.UI.Xaml.Controls.HyperlinkButton) target;
                }
                break;
                case 3:
                {
                    this.obj3 = (global::Microsoft.UI.Xaml.Controls.StackPanel)target;
                }
                break;
                case 4:
                {
                    this.obj4 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                }
                break;
                case 5:
                {
                    this.obj5 = (global::Microsoft.UI.Xaml.Controls.HyperlinkButton) target;
                }
                break;
                case 6:
                {
                    this.obj6 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                }
                break;
                case 7:
                {
                    this.obj7 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                }
                break;
                case 8:
                {
                    this.obj8 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                }
                break;
                case 9:
                {
                    this.obj9 = (global::Microsoft.UI.Xaml.Controls.TextBox) target;
                    this.bindingsTracking.RegisterTwoWayListener_9(this.obj9);
                }
                break;
                case 10:
                {
                    this.obj10 = (global::Microsoft.UI.Xaml.Controls.Button) target;
                }
                break;
                case 11:
                {
                    this.obj11 = (global::Microsoft.UI.Xaml.Controls.TextBox) target;
                    this.bindingsTracking.RegisterTwoWayListener_11(this.obj11);
                }
                break;
                case 12:
                {
                    this.obj12 = (global::Microsoft.UI.Xaml.Controls.Button) target;
                }
                break;
                default:
                {
                }
                break;
            }
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }


        // IRestoreSection_Bindings

        public void Initialize()
        {
            if (!this.initialized)
            {
                this.Update();
            }
        }
        
        public void Update()
        {
            this.Update_(this.dataRoot, NOT_PHASED);
            this.initialized = true;
        }

        public void StopTracking()
        {
            this.bindingsTracking.ReleaseAllListeners();
            this.initialized = false;
        }

        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        public bool SetDataRoot(object newDataRoot)
        {
            this.bindingsTracking.ReleaseAllListeners();
            if (newDataRoot != null)
            {
                this.dataRoot = newDataRoot.As<global::Dorlatix.App.Views.Main.RestoreSection>();
                return true;
            }
            return false;
        }

        public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
        {
            this.Initialize();
        }

        public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
        {
            this.Initialize();
        }

        private bool TryGet_Account_RestoreExpanded(out bool val)
        {
            global::Dorlatix.App.ViewModels.AccountViewModel obj;
            
            if (TryGet_Account(out obj) && obj != null)
            {
                val = obj.RestoreExpanded;
                return true;
            }

            val = default(bool);
            return false;
        }
        private bool TryGet_Account(out global::Dorlatix.App.ViewModels.AccountViewModel val)
        {
            global::Dorlatix.App.Views.Main.RestoreSection root;

            if (this.TryGet_(out root) && root != null)
            {
                val = root.Account;
                return true;
            }

            val = default(global::Dorlatix.App.ViewModels.AccountViewModel);
            return false;
        }
        private bool TryGet_(out global::Dorlatix.App.Views.Main.RestoreSection val)
        {
            val = this.dataRoot;
            return true;
        }
        private bool TryGet_Account_RestoreBusy(out bool val)
        {
            global::Dorlatix.App.ViewModels.AccountViewModel obj;

            if (TryGet_Account(out obj) && obj != null)
            {
                val = obj.RestoreBusy;
                return true;
            }

            val = default(bool);
            return false;
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_973353999(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("Restore my purchase");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj2, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Views_Palette_M_Hide_2450818829(global::System.Int32 phase)
        {
            bool restoreExpanded_;
            if(!TryGet_Account_RestoreExpanded(out restoreExpanded_)) {
                return;
            }
            
            global::Microsoft.UI.Xaml.Visibility staticGet_Result = global::Dorlatix.App.Views.Palette.Hide(restoreExpanded_);

            if((phase & ((1 << 31) | (1 << 30))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj2, staticGet_Result);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_3522432550(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("Already bought Dorlatix? Paste the code from your purchase email.");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj4, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_916339123(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("I don’t have the code");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj5, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_981606561(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("If that address has a purchase, the code is on its way. Check your email.");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj7, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_3657406160(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("you@example.com");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(this.obj9, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_1111077458(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("Email");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj9, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_4136223372(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("Send");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj10, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Views_Palette_M_Not_1628448115(global::System.Int32 phase)
        {
            bool restoreBusy;
            if(!TryGet_Account_RestoreBusy(out restoreBusy)) {
                return;
            }
            
            bool staticGet_Result = global::Dorlatix.App.Views.Palette.Not(restoreBusy);

            if((phase & ((1 << 31) | (1 << 30))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj10, staticGet_Result);
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj12, staticGet_Result);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_4041595920(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("ABCDE-FGHJK-MNPQR-STVWX");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(this.obj11, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_3002646050(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("Account code");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj11, staticGet_Result, null);
            }
        }
        private void Invoke_Dorlatix_App_Services_L10n_M_Get_1335657580(global::System.Int32 phase)
        {
            global::System.String staticGet_Result = global::Dorlatix.App.Services.L10n.Get("Restore");

            if((phase & ((1 << 31) | (1 << 0))) != 0)
            {
                global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj12, staticGet_Result, null);
            }
        }
        private void CompleteUpdate(global::System.Int32 phase)
        {
            Dictionary<string, InvokeFunctionDelegate> FunctionBindings = this.PendingFunctionBindings;
            this.PendingFunctionBindings = new Dictionary<string, InvokeFunctionDelegate>();
            foreach(var binding in FunctionBindings.Values)
            {
                binding(phase);
            }
        }
        private void Update_(global::Dorlatix.App.Views.Main.RestoreSection obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_(obj);
            if(obj != null)
            {
                if ((phase & ((1 << 31) | (1 << 30))) != 0)
                {
                    this.Update_LinkId(obj.LinkId, phase);
                    this.Update_Account(obj.Account, phase);
                }
            }
            this.Update_Dorlatix_App_Services_L10n_M_Get_973353999(phase);
            this.Update_Dorlatix_App_Views_Palette_M_Hide_2450818829(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_3522432550(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_916339123(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_981606561(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_3657406160(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_1111077458(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_4136223372(phase);
            this.Update_Dorlatix_App_Views_Palette_M_Not_1628448115(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_4041595920(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_3002646050(phase);
            this.Update_Dorlatix_App_Services_L10n_M_Get_1335657580(phase);
            this.CompleteUpdate(phase);
        }
            private void Update_Dorlatix_App_Services_L10n_M_Get_973353999(global::System.Int32 phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_973353999"] = Invoke_Dorlatix_App_Services_L10n_M_Get_973353999;
                }
            }
            private void Update_LinkId(global::System.String obj, global::System.Int32 phase)
            {

                if ((phase & ((1 << 31) | (1 << 30))) != 0)
                {
                    global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_AutomationId(this.obj2, (global::System.String) obj, null);
                }
            }
            private void Update_Account(global::Dorlatix.App.ViewModels.AccountViewModel obj, global::System.Int32 phase)
            {
                this.bindingsTracking.UpdateChildListeners_Account(obj);
                if(obj != null)
                {
                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_RestoreExpanded(obj.RestoreExpanded, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        this.Update_Account_ExpandRestoreCommand(obj.ExpandRestoreCommand, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_ShowNoCodeLink(obj.ShowNoCodeLink, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        this.Update_Account_AskForEmailCommand(obj.AskForEmailCommand, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_AskingForEmail(obj.AskingForEmail, phase);
                        this.Update_Account_RestoreSent(obj.RestoreSent, phase);
                        this.Update_Account_HasError(obj.HasError, phase);
                        this.Update_Account_ErrorText(obj.ErrorText, phase);
                        this.Update_Account_RestoreEmail(obj.RestoreEmail, phase);
                        this.Update_Account_RestoreBusy(obj.RestoreBusy, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        this.Update_Account_SendCodeCommand(obj.SendCodeCommand, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_RestoreCode(obj.RestoreCode, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        this.Update_Account_SubmitRestoreCommand(obj.SubmitRestoreCommand, phase);
                    }
                }
            }
                private void Update_Account_RestoreExpanded(global::System.Boolean obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_RestoreExpanded_Cast_RestoreExpanded_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                    }
                    this.Update_Dorlatix_App_Views_Palette_M_Hide_2450818829(phase);
                }
                    private void Update_Dorlatix_App_Views_Palette_M_Hide_2450818829(global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Hide_2450818829"] = Invoke_Dorlatix_App_Views_Palette_M_Hide_2450818829;
                        }
                    }
                private void Update_Account_ExpandRestoreCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj2, (global::System.Windows.Input.ICommand) obj, null);
                    }
                }
                    private void Update_Account_RestoreExpanded_Cast_RestoreExpanded_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj3, (global::Microsoft.UI.Xaml.Visibility) obj);
                        }
                    }
                    private void Update_Dorlatix_App_Services_L10n_M_Get_3522432550(global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 0))) != 0)
                        {
                            PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_3522432550"] = Invoke_Dorlatix_App_Services_L10n_M_Get_3522432550;
                        }
                    }
                    private void Update_Dorlatix_App_Services_L10n_M_Get_916339123(global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 0))) != 0)
                        {
                            PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_916339123"] = Invoke_Dorlatix_App_Services_L10n_M_Get_916339123;
                        }
                    }
                private void Update_Account_ShowNoCodeLink(global::System.Boolean obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_ShowNoCodeLink_Cast_ShowNoCodeLink_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                    }
                }
                    private void Update_Account_ShowNoCodeLink_Cast_ShowNoCodeLink_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj5, (global::Microsoft.UI.Xaml.Visibility) obj);
                        }
                    }
                private void Update_Account_AskForEmailCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj5, (global::System.Windows.Input.ICommand) obj, null);
                    }
                }
                private void Update_Account_AskingForEmail(global::System.Boolean obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_AskingForEmail_Cast_AskingForEmail_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                    }
                }
                    private void Update_Account_AskingForEmail_Cast_AskingForEmail_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj6, (global::Microsoft.UI.Xaml.Visibility) obj);
                        }
                    }
                private void Update_Account_RestoreSent(global::System.Boolean obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_RestoreSent_Cast_RestoreSent_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                    }
                }
                    private void Update_Account_RestoreSent_Cast_RestoreSent_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj7, (global::Microsoft.UI.Xaml.Visibility) obj);
                        }
                    }
                    private void Update_Dorlatix_App_Services_L10n_M_Get_981606561(global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 0))) != 0)
                        {
                            PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_981606561"] = Invoke_Dorlatix_App_Services_L10n_M_Get_981606561;
                        }
                    }
                private void Update_Account_HasError(global::System.Boolean obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        this.Update_Account_HasError_Cast_HasError_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                    }
                }
                    private void Update_Account_HasError_Cast_HasError_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj8, (global::Microsoft.UI.Xaml.Visibility) obj);
                        }
                    }
                private void Update_Account_ErrorText(global::System.String obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj8, (global::System.String) obj, null);
                    }
                }
                private void Update_Dorlatix_App_Services_L10n_M_Get_3657406160(global::System.Int32 phase)
                {
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_3657406160"] = Invoke_Dorlatix_App_Services_L10n_M_Get_3657406160;
                    }
                }
                private void Update_Dorlatix_App_Services_L10n_M_Get_1111077458(global::System.Int32 phase)
                {
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_1111077458"] = Invoke_Dorlatix_App_Services_L10n_M_Get_1111077458;
                    }
                }
                private void Update_Account_RestoreEmail(global::System.String obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(this.obj9, (global::System.String) obj, null);
                    }
                }
                private void Update_Dorlatix_App_Services_L10n_M_Get_4136223372(global::System.Int32 phase)
                {
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_4136223372"] = Invoke_Dorlatix_App_Services_L10n_M_Get_4136223372;
                    }
                }
                private void Update_Account_RestoreBusy(global::System.Boolean obj, global::System.Int32 phase)
                {

                    this.Update_Dorlatix_App_Views_Palette_M_Not_1628448115(phase);
                }
                    private void Update_Dorlatix_App_Views_Palette_M_Not_1628448115(global::System.Int32 phase)
                    {
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Not_1628448115"] = Invoke_Dorlatix_App_Views_Palette_M_Not_1628448115;
                        }
                        if ((phase & ((1 << 31) | (1 << 30))) != 0)
                        {
                            PendingFunctionBindings["Dorlatix_App_Views_Palette_M_Not_1628448115"] = Invoke_Dorlatix_App_Views_Palette_M_Not_1628448115;
                        }
                    }
                private void Update_Account_SendCodeCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj10, (global::System.Windows.Input.ICommand) obj, null);
                    }
                }
                private void Update_Dorlatix_App_Services_L10n_M_Get_4041595920(global::System.Int32 phase)
                {
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_4041595920"] = Invoke_Dorlatix_App_Services_L10n_M_Get_4041595920;
                    }
                }
                private void Update_Dorlatix_App_Services_L10n_M_Get_3002646050(global::System.Int32 phase)
                {
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_3002646050"] = Invoke_Dorlatix_App_Services_L10n_M_Get_3002646050;
                    }
                }
                private void Update_Account_RestoreCode(global::System.String obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 30))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(this.obj11, (global::System.String) obj, null);
                    }
                }
                private void Update_Dorlatix_App_Services_L10n_M_Get_1335657580(global::System.Int32 phase)
                {
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        PendingFunctionBindings["Dorlatix_App_Services_L10n_M_Get_1335657580"] = Invoke_Dorlatix_App_Services_L10n_M_Get_1335657580;
                    }
                }
                private void Update_Account_SubmitRestoreCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, global::System.Int32 phase)
                {

                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        global::Dorlatix.App.Views.Main.RestoreSection.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj12, (global::System.Windows.Input.ICommand) obj, null);
                    }
                }
                    private void UpdateTwoWay_9_Text()
                    {
                        if (this.initialized)
                        {
                            if (this.dataRoot != null)
                            {
                                // This path is guaranteed not to be a {Binding}, so the assignment here is unconditional.
                                if(this.dataRoot.Account != null)
                                {
                                    this.dataRoot.Account.RestoreEmail = this.obj9.Text;
                                }
                            }
                        }
                    }
                    private void UpdateTwoWay_11_Text()
                    {
                        if (this.initialized)
                        {
                            if (this.dataRoot != null)
                            {
                                // This path is guaranteed not to be a {Binding}, so the assignment here is unconditional.
                                if(this.dataRoot.Account != null)
                                {
                                    this.dataRoot.Account.RestoreCode = this.obj11.Text;
                                }
                            }
                        }
                    }
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private class RestoreSection_obj1_BindingsTracking
        {
            private global::System.WeakReference<RestoreSection_obj1_Bindings> weakRefToBindingObj; 
            private long tokenDPC_LinkId;
            private long tokenDPC_Account;
            private global::Dorlatix.App.ViewModels.AccountViewModel cache_Account;

            public RestoreSection_obj1_BindingsTracking(RestoreSection_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<RestoreSection_obj1_Bindings>(obj);
            }

            public RestoreSection_obj1_Bindings TryGetBindingObject()
            {
                RestoreSection_obj1_Bindings bindingObject = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObject);
                    if (bindingObject == null)
                    {
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return bindingObject;
            }

            public void ReleaseAllListeners()
            {
                this.UpdateChildListeners_(null);
                this.UpdateChildListeners_Account(null);
            }

            public void DependencyPropertyChanged_LinkId(DependencyObject sender, DependencyProperty prop)
            {
                RestoreSection_obj1_Bindings bindingObject = this.TryGetBindingObject();
                if (bindingObject != null)
                {
                    
                    global::Dorlatix.App.Views.Main.RestoreSection obj = sender as global::Dorlatix.App.Views.Main.RestoreSection;
                    if (obj != null)
                    {
                        bindingObject.Update_LinkId(obj.LinkId, DATA_CHANGED);
                    }
                    bindingObject.CompleteUpdate(DATA_CHANGED);
                }
            }
            public void DependencyPropertyChanged_Account(DependencyObject sender, DependencyProperty prop)
            {
                RestoreSection_obj1_Bindings bindingObject = this.TryGetBindingObject();
                if (bindingObject != null)
                {
                    
                    global::Dorlatix.App.Views.Main.RestoreSection obj = sender as global::Dorlatix.App.Views.Main.RestoreSection;
                    if (obj != null)
                    {
                        bindingObject.Update_Account(obj.Account, DATA_CHANGED);
                    }
                    bindingObject.CompleteUpdate(DATA_CHANGED);
                }
            }

            public void UpdateChildListeners_(global::Dorlatix.App.Views.Main.RestoreSection obj)
            {
                RestoreSection_obj1_Bindings bindingObject = this.TryGetBindingObject();
                if(bindingObject != null)
                {
					// RestoreSection
                    if (bindingObject.dataRoot != null)
                    {
                        // Remove any tracking listeners if the data root changed
                        bindingObject.dataRoot.UnregisterPropertyChangedCallback(global::Dorlatix.App.Views.Main.RestoreSection.LinkIdProperty, this.tokenDPC_LinkId);
                        bindingObject.dataRoot.UnregisterPropertyChangedCallback(global::Dorlatix.App.Views.Main.RestoreSection.AccountProperty, this.tokenDPC_Account);
                    }

                    if (obj != null)
                    {
                        bindingObject.dataRoot = obj;
                        this.tokenDPC_LinkId = obj.RegisterPropertyChangedCallback(global::Dorlatix.App.Views.Main.RestoreSection.LinkIdProperty, DependencyPropertyChanged_LinkId);
                        this.tokenDPC_Account = obj.RegisterPropertyChangedCallback(global::Dorlatix.App.Views.Main.RestoreSection.AccountProperty, DependencyPropertyChanged_Account);
                    }
                }
            }


            public void PropertyChanged_Account(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                RestoreSection_obj1_Bindings bindingObject = this.TryGetBindingObject();
                if(bindingObject != null)
                {
                    string propName = e.PropertyName;
                    global::Dorlatix.App.ViewModels.AccountViewModel val = sender as global::Dorlatix.App.ViewModels.AccountViewModel;

                    if (string.IsNullOrEmpty(propName))
                    {
                        if (val != null)
                        {
                            bindingObject.Update_Account_RestoreExpanded(val.RestoreExpanded, DATA_CHANGED);
                            bindingObject.Update_Account_ShowNoCodeLink(val.ShowNoCodeLink, DATA_CHANGED);
                            bindingObject.Update_Account_AskingForEmail(val.AskingForEmail, DATA_CHANGED);
                            bindingObject.Update_Account_RestoreSent(val.RestoreSent, DATA_CHANGED);
                            bindingObject.Update_Account_HasError(val.HasError, DATA_CHANGED);
                            bindingObject.Update_Account_ErrorText(val.ErrorText, DATA_CHANGED);
                            bindingObject.Update_Account_RestoreEmail(val.RestoreEmail, DATA_CHANGED);
                            bindingObject.Update_Account_RestoreBusy(val.RestoreBusy, DATA_CHANGED);
                            bindingObject.Update_Account_RestoreCode(val.RestoreCode, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch (propName)
                        {
                            case "RestoreExpanded":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_RestoreExpanded(val.RestoreExpanded, DATA_CHANGED);
                                }
                            }
                            break;
                            case "ShowNoCodeLink":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_ShowNoCodeLink(val.ShowNoCodeLink, DATA_CHANGED);
                                }
                            }
                            break;
                            case "AskingForEmail":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_AskingForEmail(val.AskingForEmail, DATA_CHANGED);
                                }
                            }
                            break;
                            case "RestoreSent":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_RestoreSent(val.RestoreSent, DATA_CHANGED);
                                }
                            }
                            break;
                            case "HasError":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_HasError(val.HasError, DATA_CHANGED);
                                }
                            }
                            break;
                            case "ErrorText":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_ErrorText(val.ErrorText, DATA_CHANGED);
                                }
                            }
                            break;
                            case "RestoreEmail":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_RestoreEmail(val.RestoreEmail, DATA_CHANGED);
                                }
                            }
                            break;
                            case "RestoreBusy":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_RestoreBusy(val.RestoreBusy, DATA_CHANGED);
                                }
                            }
                            break; 
                            case "RestoreCode":
                            {
                                if (val != null)
                                {
                                    bindingObject.Update_Account_RestoreCode(val.RestoreCode, DATA_CHANGED);
                                }
                            }
                            break; 
                            
                        }
                    }
                    bindingObject.CompleteUpdate(DATA_CHANGED);
                }
            }



            public void UpdateChildListeners_Account(global::Dorlatix.App.ViewModels.AccountViewModel obj)
            {
                if(obj != this.cache_Account)
                {
                    if(this.cache_Account != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_Account).PropertyChanged -= PropertyChanged_Account;
                        this.cache_Account = null;
                    }
                    if(obj != null)
                    {
                        this.cache_Account = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Account;
                    }
                }
            }
            public void RegisterTwoWayListener_9(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        RestoreSection_obj1_Bindings bindingObject = this.TryGetBindingObject();
                        if (bindingObject != null)
                        {
                            bindingObject.UpdateTwoWay_9_Text();
                        }
                    });
            }
            public void RegisterTwoWayListener_11(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        RestoreSection_obj1_Bindings bindingObject = this.TryGetBindingObject();
                        if (bindingObject != null)
                        {
                            bindingObject.UpdateTwoWay_11_Text();
                        }
                    });
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    private interface IRestoreSection_Bindings
    {
        void Initialize();
        void Update();
        void StopTracking();
        void DisconnectUnloadedObject(int connectionId);
    }

    private interface IRestoreSection_BindingsScopeConnector
    {
        global::System.WeakReference Parent { get; set; }
        bool ContainsElement(int connectionId);
        void RegisterForElementConnection(int connectionId, global::Microsoft.UI.Xaml.Markup.IComponentConnector connector);
    }
}
