/*
 * Sign-up dialog: after a minimal email check it posts an invite request with the address, type
 * email and a fixed partner id. It then closes and shows a notification naming the address.
 */
using System;
using Resto.Front.Api;
using LormeDor.Plugins.Invoicebox.DTOs;
using Resto.Front.Api.UI;
using System.Windows;
using System.Windows.Controls;

namespace LormeDor.Plugins.Invoicebox.WPF
{
  /// <summary>
  /// Логика взаимодействия для AuthWpf.xaml
  /// </summary>
  public partial class AuthWpf : Window
  {
    public AuthWpf()
    {
      InitializeComponent();
      // The validation label starts hidden and is shown only after a failed check.
      error.Visibility = Visibility.Hidden;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Only the presence of '@' is tested, so "a@" passes, while input without '@' keeps the
        // window open with the error label visible.
        if (email.Text.Contains("@"))
        {
          this.Hide();
          error.Visibility = Visibility.Hidden;
          var registration = new Registration()
          {
            Identifier = email.Text,
            Type = @"email",
            PartnerId = @"iiko"
          };
          ApiClient.Invite(registration);
          this.Close();
          PluginContext.Operations.AddNotificationMessage($"Вам было отправленно письмо на почту {email.Text}", $"Подключение к системе Invoicebox");
        }
        else
        {
          error.Visibility = Visibility.Visible;
        }
      }
      catch (Exception exception)
      {
        this.Close();
        PluginContext.Operations.AddErrorMessage($"Произошла ошибка, обратитесь в поддержку", $"Подключение к системе Invoicebox");
        PluginContext.Log.Error($"{exception}");
      }
    }
  }
}
