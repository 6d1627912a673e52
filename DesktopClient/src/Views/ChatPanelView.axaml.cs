// =============================================================================
//  DesktopClient/Views/ChatPanelView.axaml.cs
//
//  Role:   Chat message display and input.
// =============================================================================
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DesktopClient.ViewModels;
using ReactiveUI;

namespace DesktopClient.Views;

public partial class ChatPanelView : UserControl
{
    public ChatPanelView()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
    }

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded comes again each time the view is attached, and the handlers below stay wired.
        Loaded -= OnViewLoaded;

        // Wire Enter key → send message
        if (ChatInput != null)
            ChatInput.KeyDown += OnChatInputKeyDown;

        // Auto-scroll to bottom when new messages arrive
        if (DataContext is ChatViewModel vm)
        {
            vm.Messages.CollectionChanged += (_, _) =>
            {
                // The event also fires on removals that can leave the list empty, and [^1] would
                // throw then.
                if (vm.Messages.Count > 0)
                    MessageList?.ScrollIntoView(vm.Messages[^1]);
            };
        }
    }

    private void OnChatInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ChatViewModel vm
                && !string.IsNullOrWhiteSpace(vm.InputText)
                && vm.IsConnected)
            {
                // Execute() returns a cold observable, so without Subscribe() the command would
                // never run.
                vm.SendMessageCommand.Execute().Subscribe();
                // Handled is set only after a send, so an ignored Enter still reaches the TextBox.
                e.Handled = true;
            }
        }
    }
}
