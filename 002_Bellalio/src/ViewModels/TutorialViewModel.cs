/*
 * Holds a fixed list of help topics, a filtered view of them driven by the search text, and the
 * selected topic's text split into typed display blocks. The constructor fills the list and then
 * filters it once. Each change to the search text rebuilds the filtered collection and drops the
 * selection if the selected topic is no longer in it. Selecting a topic through the command stores
 * it and re-parses its content into blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Models;
using Bellalio.Services;

namespace Bellalio.ViewModels;

/// <summary>
/// ViewModel for the Tutorial window.
/// Displays a list of help topics (tutorials) and renders the selected
/// tutorial content as natively formatted WPF blocks.
/// </summary>
public partial class TutorialViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Not used.
    /// </summary>
    private readonly IActionLogService _actionLog;

    /// <summary>All tutorials available.</summary>
    public ObservableCollection<Tutorial> Tutorials { get; } = new();

    [ObservableProperty]
    private ObservableCollection<Tutorial> _filteredTutorials = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private Tutorial _selectedTutorial;

    [ObservableProperty]
    private bool _hasSelection;

    [ObservableProperty]
    private ObservableCollection<TutorialBlock> _parsedContent = new();

    /// <summary>
    /// The toolkit calls this partial hook after the generated SearchText setter stores a new
    /// value, so each keystroke in a bound search box re-filters.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The text is trimmed, and null or blank input shows every tutorial. For example, a search
        // of "  " gives the full list.
        var search = SearchText?.Trim();
        // A tutorial matches if its title or its content contains the search text, ignoring case.
        // For example, "pix" keeps the system-steps topic because its content contains "Pix".
        var filtered = string.IsNullOrWhiteSpace(search)
            ? Tutorials.ToList()
            : Tutorials.Where(t =>
                (t.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) == true) ||
                (t.Content?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
            ).ToList();

        // A new collection is assigned instead of clearing the old one, so the generated setter
        // raises a single change notification and the bound list rebinds.
        FilteredTutorials = new ObservableCollection<Tutorial>(filtered);

        // The selection is cleared when the current filter hides the selected topic, so
        // HasSelection never reports a topic that is absent from the visible list.
        if (SelectedTutorial != null && !filtered.Contains(SelectedTutorial))
        {
            SelectedTutorial = null;
            HasSelection = false;
        }
    }

    /// <summary>
    /// Creates a new <see cref="TutorialViewModel"/> and loads the tutorial list.
    /// </summary>
    public TutorialViewModel(INavigationService navigationService, IActionLogService actionLogService)
    {
        _navigationService = navigationService;
        _actionLog = actionLogService;

        // This must run after LoadTutorials. Otherwise FilteredTutorials stays empty until the
        // search text first changes.
        LoadTutorials();
        ApplyFilter();
    }

    private void LoadTutorials()
    {
        // The filter keeps insertion order, and Order is not read in this class. The raw string
        // literal strips the shared indentation, so each line starts at column zero as the
        // ^-anchored patterns in ParseContent require.
        Tutorials.Add(new Tutorial
        {
            Id = "system-steps",
            Title = "Como Usar o Sistema (Etapas)",
            IconPath = "🧭",
            Order = 3,
            Content = """
                # Como Usar o Sistema

                ## Etapas básicas
                1. Crie sua conta no primeiro acesso (CNPJ, nome fantasia, e-mail, DDD e fone, com validação por e-mail e WhatsApp).
                2. O plano DEMONSTRACAO é ativado automaticamente por 3 dias.
                3. Na tela Instâncias, crie e conecte sua instância do WhatsApp (escaneie o QR Code).
                4. Na tela Listas, crie grupos e listas e cadastre ou importe seus contatos (.xlsx).
                5. Na tela Campanhas, crie a mensagem da campanha usando as variáveis {{Nome Contato}}, {{Fone}} e {{Parm1}} a {{Parm5}}.
                6. Na tela Envio, selecione a campanha, a lista e a instância, ajuste os parâmetros e clique em Enviar.

                ## Fluxo de Plano e Assinatura
                • O sistema é distribuído em formato de assinatura (não há compra definitiva).
                • Sem contrato: enquanto a assinatura estiver renovada o sistema é utilizado; ao parar de pagar, basta excluir o sistema, sem multa de rescisão.
                • Os envios são limitados conforme o plano (plano.limiteEnvio): 0 significa ilimitado.
                • Ao faltarem 3 dias para o vencimento, uma notificação aparece em Notificações (à esquerda do menu Perfil).

                ## Fluxo de Pagamento
                1. No menu Perfil, acesse 'Assinatura e pagamento' e clique em Renovar.
                2. Finalize o cadastro (razão social, município e UF) se ainda não estiver completo.
                3. A cobrança é emitida via Pix; aguarde a identificação do pagamento — a baixa é automática.
                4. Se já existir cobrança em aberto não vencida, o mesmo código Pix é reaproveitado.
                5. Confirmado o pagamento, a assinatura é renovada/planilhada automaticamente.
                """
        });
        Tutorials.Add(new Tutorial
        {
            Id = "support",
            Title = "Suporte",
            IconPath = "💬",
            Order = 4,
            Content = """
                # Suporte

                ## Canais de suporte
                • E-mail: contato@suporte.example
                • WhatsApp: 11900000000

                ## Regras da Meta/WhatsApp
                Todas as regras de envio seguem as políticas da Meta, proprietária do WhatsApp. Números banidos ou bloqueados pela Meta são de responsabilidade do usuário.
                """
        });
    }

    /// <summary>
    /// The toolkit generates SelectTutorialCommand from this method. A null parameter clears the
    /// selection, and ParseContent then yields an empty block list.
    /// </summary>
    [RelayCommand]
    private void SelectTutorial(Tutorial tutorial)
    {
        SelectedTutorial = tutorial;
        HasSelection = tutorial != null;
        ParseContent(tutorial?.Content);
    }

    /// <summary>
    /// Splits raw tutorial content (plain text with markdown-style "#" headings,
    /// numbered steps and bullets) into individually typed blocks so the UI can
    /// render each natively.
    /// </summary>
    private void ParseContent(string? content)
    {
        var blocks = new List<TutorialBlock>();
        if (string.IsNullOrWhiteSpace(content))
        {
            ParsedContent = new ObservableCollection<TutorialBlock>();
            return;
        }

        // Splitting on '\n' and then trimming '\r' handles both LF and CRLF line endings.
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.TrimEnd('\r');

            // Markdown H2: "## Heading"
            if (Regex.IsMatch(line, @"^#{2}\s"))
            {
                // Only exactly two hashes followed by whitespace match. A "### x" line matches
                // neither heading rule and becomes a Paragraph with its hashes kept.
                blocks.Add(new TutorialBlock { Type = "H2", Text = Regex.Replace(line, @"^#{2}\s*", "") });
                continue;
            }

            // Markdown H1: "# HEADING" is skipped.
            if (Regex.IsMatch(line, @"^#{1}\s"))
            {
                // A top-level heading produces no block. For example, "# Suporte" disappears from
                // the rendered output.
                continue;
            }

            // Numbered steps: "1. Step text"
            if (Regex.IsMatch(line, @"^\d+\.\s"))
            {
                // The numeric prefix stays in the text, so "1. Crie sua conta..." is stored whole
                // and the UI shows the number as written.
                blocks.Add(new TutorialBlock { Type = "OrderedItem", Text = line });
                continue;
            }

            // Bullet points: "• Bullet" or "- Bullet"
            if (Regex.IsMatch(line, @"^[•\-\*]\s"))
            {
                // "-" and "*" are accepted as well as "•", and the marker stays in the text.
                blocks.Add(new TutorialBlock { Type = "BulletItem", Text = line });
                continue;
            }

            // Empty line: spacer.
            if (string.IsNullOrWhiteSpace(line))
            {
                // Each blank line becomes its own spacer, so two blank lines in a row give two
                // spacers.
                blocks.Add(new TutorialBlock { Type = "Spacer", Text = string.Empty });
                continue;
            }

            // Default: regular paragraph.
            blocks.Add(new TutorialBlock { Type = "Paragraph", Text = line });
        }

        ParsedContent = new ObservableCollection<TutorialBlock>(blocks);
    }

    /// <summary>Copies the selected tutorial's raw content to the clipboard.</summary>
    [RelayCommand]
    private void CopyContent()
    {
        // The command does nothing when no tutorial is selected. Null or empty content is also
        // skipped, so the clipboard is left unchanged.
        if (SelectedTutorial == null) return;

        var content = SelectedTutorial.Content ?? string.Empty;
        if (!string.IsNullOrEmpty(content))
        {
            // This is the WPF clipboard, which has to be called from the STA UI thread that runs
            // the command.
            System.Windows.Clipboard.SetText(content);
        }
    }

    /// <summary>
    /// Navigates back to HomeViewModel via the navigation service.
    /// </summary>
    [RelayCommand]
    private async Task NavigateHomeAsync()
    {
        // The navigation service decides how HomeViewModel is created and shown.
        await _navigationService.NavigateToAsync<HomeViewModel>();
    }
}
