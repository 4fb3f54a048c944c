/*
 * Code-behind for a user control where the user picks a recipe, matches its configured devices to
 * connected hardware, edits step values and starts the recipe. It reacts to changes of the
 * ProjectExecution singleton's SelectedRecipe and to HardwareAbstraction connection events by
 * rebuilding each configured device's AvailableDevices list, and it calls VerifyRecipeCanStart
 * after nearly every change. Step values that share a Variable name are kept equal: a value copied
 * from one step overwrites matching values in the other steps.
 */
using GeneralServices;

using CalsaLin;

using PortalWebServer.Api.Data.Entities;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;

using static CalsaLin.RecipeFactory;
using static CalsaLin.StepParameters;

namespace UIComponents;

/// <summary>
/// Interaction logic for RecipeSetup.xaml
/// </summary>
public partial class RecipeSetup : UserControl
{
	/// <summary>
	/// Holds false until the binding set in the constructor supplies the singleton's value.
	/// </summary>
	public static readonly DependencyProperty IsRecipeOperatingProperty =
		DependencyProperty.Register(nameof(IsRecipeOperating), typeof(bool), typeof(RecipeSetup), new PropertyMetadata(false));

	public RecipeSetup()
	{
		InitializeComponent();
		// The Start Recipe button stays disabled while ProjectExecution runs a recipe.
		SetBinding(IsRecipeOperatingProperty, new Binding(nameof(ProjectExecution.IsRecipeOperating)) { Source = ProjectExecution.Instance });
		HardwareAbstraction.Instance.DeviceConnectionChanged += Instance_DeviceConnectionChanged;
		ProjectExecution.Instance.PropertyChanged += Instance_PropertyChanged;

		// Runs once at construction so start readiness reflects the current state before any event
		// arrives.
		ProjectExecution.Instance.VerifyRecipeCanStart();
	}

	public bool IsRecipeOperating
	{
		get => (bool)GetValue(IsRecipeOperatingProperty);
		set => SetValue(IsRecipeOperatingProperty, value);
	}


	#region Event Handlers

	private void Instance_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only a change to a non-null SelectedRecipe triggers a reload; all other property
		// notifications are ignored.
		if (e.PropertyName != nameof(ProjectExecution.SelectedRecipe)
			|| ProjectExecution.Instance.SelectedRecipe is null)
			return;

		// load lists
		LoadRecipeDeviceList(ProjectExecution.Instance.SelectedRecipe);
		LoadRecipeVariableList(ProjectExecution.Instance.SelectedRecipe);
		// Runs after the recipe's own lists are loaded, so the newly selected recipe's
		// ConfiguredDevices receive their candidates.
		LoadAvailableDevices();

		ProjectExecution.Instance.VerifyRecipeCanStart();
	}


	private void Instance_DeviceConnectionChanged(IDeviceBase device, bool isAdded)
	{
		// Adding and removing a device are handled the same way, since isAdded is not used.
		LoadAvailableDevices();

		ProjectExecution.Instance.VerifyRecipeCanStart();
	}


	private async void RefreshRecipes_Click(object sender, RoutedEventArgs e)
	{
		// Awaited so that the recipe list is reloaded only after the database update has finished.
		await StorageAbstractionLayer.UpdateRecipeDB();
		RecipeFactory.Instance.LoadRecipeList(automaticTrigger: false);
	}


	private void RecipeVariableGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		ProjectExecution.Instance.VerifyRecipeCanStart();
	}


	#endregion

	private static void LoadAvailableDevices()
	{
		// Does nothing when no recipe is selected.
		if (ProjectExecution.Instance is null || ProjectExecution.Instance.SelectedRecipe is null)
			return;

		foreach (var device in ProjectExecution.Instance.SelectedRecipe.ConfiguredDevices)
		{
			// Each configured device gets a list filtered by its own DeviceType, so two devices of
			// different types see different candidates.
			device.AvailableDevices = HardwareAbstraction.Instance.GetDeviceListCopyByDeviceType(device.DeviceType);
		}
	}


	/// <summary>
	/// Event handler for when value is changed in the textbox/NumericValue or DateTimeValue
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void RecipeStepValueText_SourceUpdated(object sender, DataTransferEventArgs e)
	{
		// Only TextBoxes bound to a RecipeStepPropertyValue are handled, and only while a recipe
		// is selected, which UpdateRecipeVariable relies on when it dereferences SelectedRecipe
		// with the ! operator.
		if (sender is not TextBox tBox
			|| tBox.DataContext is not RecipeStepPropertyValue recipeProp
			|| ProjectExecution.Instance.SelectedRecipe is null)
			return;

		UpdateRecipeVariable(recipeProp);
	}


	private void RecipeDeviceCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (ProjectExecution.Instance.SelectedRecipe is null)
			return;

		ProjectExecution.Instance.VerifyRecipeCanStart();
	}



	private void EditSequenceButton_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement ele
			|| ele.DataContext is not RecipeStepPropertyValue recipeProp)
			return;

		string? newList = null;
		try
		{
			newList = StandardDialog.GenerateEditRecipeStepSequenceDialog(recipeProp.ConvertedListValue, recipeProp.DisplayUnitSymbol, null);
		}
		catch (Exception ex)
		{
			ErrorLogger.Error("Error generating Edit Recipe Step Sequence Dialog", ex, category: "RECIPE", showMsgBox: true);
			return;
		}

		// A null result from the dialog leaves the list value unchanged.
		if (newList is null)
			return;

		recipeProp.SetListValueAndUpdate(newList);
	}



	/// <summary>
	/// Scans every phase, step and property value of the selected recipe and copies recipeProp's
	/// NumericValue to related values; any exception is logged with a message box instead of
	/// propagating.
	/// </summary>
	private void UpdateRecipeVariable(RecipeStepPropertyValue? recipeProp)
	{
		if (recipeProp is null)
			return;

		try
		{
			foreach (var rp in ProjectExecution.Instance.SelectedRecipe!.RecipePhase)
			{
				foreach (var rs in rp.RecipeStep)
				{
					foreach (var rstProp in rs.RecipeStepPropertyValue)
					{
						// A value that has a unit and a value without a unit are never linked,
						// whichever of the two is the source.
						if (rstProp.Property.UnitId is null && recipeProp.Property.UnitId is not null)
							continue;

						// cannot update list values from the value column
						if (recipeProp.Property.UnitId is null && rstProp.Property.UnitId is not null)
							continue;

						// don't update SequenceItems
						if (StepParameters.SequencePropertyIds.Contains(rstProp.PropertyId))
							continue;

						// Targets only other steps whose Variable matches ignoring case, with both
						// values unitless or with equal unit types; for example, "Temp" in step 1
						// updates "TEMP" in step 2 but not a second "Temp" in step 1.
						if (rstProp.RecipeStepId != recipeProp.RecipeStepId && rstProp.Variable?.Equals(recipeProp.Variable, StringComparison.OrdinalIgnoreCase) == true
							&& ((recipeProp.Property?.UnitId is null && rstProp.Property?.UnitId is null) || recipeProp.Property?.Unit?.UnitTypeId == rstProp.Property?.Unit?.UnitTypeId))
						{
							rstProp.NumericValue = recipeProp.NumericValue;
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Error($"Error trying to update all related Variables for {recipeProp.Property?.Name}", ex, category: "RECIPE", showMsgBox: true);
		}
	}


	private void StartRecipeButton_Click(object sender, RoutedEventArgs e)
	{
		// The project readiness check runs first; the command's CanExecute is then a second gate.
		if (!UIHelper.CheckProjectIsReadyStartup(true, false))
			return;

		if (ProjectExecution.Instance.StartRecipeCommand.CanExecute(null))
			ProjectExecution.Instance.StartRecipeCommand.Execute(ProjectExecution.Instance.SelectedRecipe);
		else
			ErrorLogger.Error("Cannot start recipe as it failed Execution check", category: "RECIPE", showMsgBox: true);
	}


	private void cmbRecipeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Add All Variables to the UI
		List<RecipeStepPropertyValue> list = [];
		if (ProjectExecution.Instance.SelectedRecipe is null)
			return;

		foreach (var rp in ProjectExecution.Instance.SelectedRecipe.RecipePhase)
		{
			foreach (var rs in rp.RecipeStep)
			{
				foreach (var rstProp in rs.RecipeStepPropertyValue)
				{
					// Keeps the first value for each Variable name, ignoring case, in phase, step
					// and property order, and skips empty names; for "Speed" followed by "SPEED",
					// only "Speed" is kept.
					if (!string.IsNullOrEmpty(rstProp.Variable) && list.Any(rv => rv.Variable.Equals(rstProp.Variable, StringComparison.OrdinalIgnoreCase)) == false)
					{
						list.Add(rstProp);
					}
				}
			}
		}

		foreach (var item in list)
		{
			// Each first occurrence overwrites its later namesakes, so a freshly selected recipe
			// starts with all copies of a variable equal.
			UpdateRecipeVariable(item);
		}


		ProjectExecution.Instance.VerifyRecipeCanStart();
	}
}
