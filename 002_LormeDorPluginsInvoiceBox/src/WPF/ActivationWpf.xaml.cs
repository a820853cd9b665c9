/*
 * Activation dialog: sends the typed code with a fixed partner id to the activation endpoint and
 * saves the parsed reply as Auth.json in the plugin data directory, where the WebSocket client
 * later reads its token. It then refreshes the plugin's status and shows a notification.
 */
using LormeDor.Plugins.Invoicebox.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.IO;
using System.Windows;

namespace LormeDor.Plugins.Invoicebox.WPF
{
  /// <summary>
  /// Логика взаимодействия для ActivationWpf.xaml
  /// </summary>
  public partial class ActivationWpf : Window
  {
    public ActivationWpf()
    {
      InitializeComponent();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // The window is hidden while the blocking request runs, which can take up to its 10-second
        // timeout.
        this.Hide();
        var activationCode = new Activation()
        {
          ActivationCode = code.Text,
          PartnerId = "iiko"
        };

        var response = ApiClient.Activation(activationCode);

        // Null comes back for any WebException, so a network failure also produces the
        // invalid-code message.
        if (response == null)
        {
          this.Close();
          PluginContext.Operations.AddErrorMessage($"Некорректный код активации. Сформируйте его заново и попробуйте еще раз.", InvoiceboxPlugin.Sender);
          return;
        }

        var filePath  = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Auth.json");
        // Round-tripping through ActivationResponse keeps only the fields that type maps and omits
        // nulls before saving.
        var deserializedJson = JsonConvert.DeserializeObject<ActivationResponse>(response.ToString());

        var data = JsonConvert.SerializeObject(deserializedJson,
          Newtonsoft.Json.Formatting.Indented, 
          new JsonSerializerSettings(){ NullValueHandling = NullValueHandling.Ignore});


        // The false argument overwrites any existing Auth.json instead of appending.
        using (StreamWriter save = new StreamWriter(filePath, false))
        {
          save.WriteLine(data);
        }
        Close();
        InvoiceboxPlugin.ChequeInfo = Services.InvoiceBoxService.GetStatusInvoice(DTOs.TriggerNote.CashRegister, true);
        PluginContext.Operations.AddNotificationMessage("Статус подключения к InvoiceBox: Касса активирована", InvoiceboxPlugin.Sender);
      }
      catch (Exception exception)
      {
        this.Close();
        PluginContext.Operations.AddErrorMessage($"Статус подключения к InvoiceBox: Произошла ошибка, обратитесь в поддержку", InvoiceboxPlugin.Sender);
        PluginContext.Log.Error($"{exception}");
      }

    }
  }
}
