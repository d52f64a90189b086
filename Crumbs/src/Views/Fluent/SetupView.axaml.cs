using System;
using Avalonia.Controls;
using Crumbs.ViewModels;

namespace Crumbs.Views.Fluent;

public partial class SetupView : UserControl
{
	private readonly Control[] steps;
	/// <summary>
	/// Highest step shown so far; it only grows, so going back keeps later answers.
	/// </summary>
	private int reached;

	public int Step { get; private set; }
	public int Count => steps.Length;
	public bool IsLast => Step == steps.Length - 1;

	public SetupView()
	{
		InitializeComponent();

		// Order matters: Apply reads positions 2 and 3 as Login and Notify.
		steps = [Welcome, Look, Login, Notify, License];

		// Each radio reacts only when it is the one that became ticked.
		ThemeSystem.IsCheckedChanged += (_, _) => PickTheme(0, ThemeSystem);
		ThemeLight.IsCheckedChanged += (_, _) => PickTheme(1, ThemeLight);
		ThemeDark.IsCheckedChanged += (_, _) => PickTheme(2, ThemeDark);

		Show(0);
	}

	private AppModel? Model => DataContext as AppModel;

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		if (Model is not { } m) return;

		(m.ThemeIndex == 1 ? ThemeLight : m.ThemeIndex == 2 ? ThemeDark : ThemeSystem).IsChecked = true;
		// A first launch keeps the layout's suggestion; run again, the step shows the stored answer.
		if (!m.Settings.FirstLaunch) StartAtLogin.IsChecked = m.StartAtLogin;
		Notifications.IsChecked = m.NotificationsOn;
	}

	private void PickTheme(int index, RadioButton button)
	{
		// Unticking the old radio also fires, and loading the stored theme ticks one; both leave
		// the model alone.
		if (button.IsChecked == true && Model is { } m && m.ThemeIndex != index)
			m.ThemeIndex = index;
	}

	/// <summary>Shows one card and hides the rest. Going back only moves, it
	/// never un-does an answer.</summary>
	public void Show(int step)
	{
		// Out-of-range steps stick to the ends: Show(9) lands on the last step.
		Step = Math.Clamp(step, 0, steps.Length - 1);
		reached = Math.Max(reached, Step);
		for (int i = 0; i < steps.Length; i++) steps[i].IsVisible = i == Step;
		StepText.Text = $"Step {Step + 1} of {steps.Length}";
	}

	/// <summary>Writes the answers of the steps that were reached.</summary>
	public void Apply()
	{
		if (Model is not { } m) return;

		if (reached >= 2) m.StartAtLogin = StartAtLogin.IsChecked == true;
		if (reached >= 3) m.NotificationsOn = Notifications.IsChecked == true;
	}
}
