/*
 * Switches the interface text between English and Brazilian Portuguese. CurrentLanguage picks the
 * language. T chooses between two strings supplied in code. Apply walks a window's logical tree
 * and passes window titles, TextBlock and Run text, string content and string tooltips through
 * Translate, which looks each string up in the Pairs table. Translate matches either column, so a
 * tree that is already translated can be switched back by changing CurrentLanguage and calling
 * Apply again. Text missing from the table passes through unchanged, so CurrentLanguage must be
 * set before Apply or T runs for the output to follow it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace QalDesktop.App;

/// <summary>
/// Small fail-safe translation layer for the initial public languages.
/// The original English strings remain the canonical fallback.
/// </summary>
internal static class QalLocalization
{
    /// <summary>
    /// There is no validation: any value other than "pt-BR" gives English, so "pt" or "pt-PT" both
    /// produce the English text.
    /// </summary>
    public static string CurrentLanguage { get; set; } = "en";
    /// <summary>
    /// The comparison is ordinal and ignores case, so "PT-br" also counts as Portuguese.
    /// </summary>
    public static bool IsPortuguese => CurrentLanguage.Equals("pt-BR", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// IsPortuguese is read on every call, so a string produced earlier keeps the language that was
    /// active when it was made until the caller asks for it again.
    /// </summary>
    public static string T(string english, string portuguese) => IsPortuguese ? portuguese : english;

    /// <summary>
    /// Each entry is matched only against the whole string, with exact characters, including the "✓
    /// " prefixes, the arrow, the ellipsis and the leading space in " / month". Text that differs
    /// only by whitespace, case or punctuation stays untranslated. A new UI string needs its own
    /// pair here with both sides spelled exactly as they appear in the interface.
    /// </summary>
    private static readonly (string English, string Portuguese)[] Pairs =
    [
        ("Account", "Conta"),
        ("Connections", "Conexões"),
        ("Privacy", "Privacidade"),
        ("QAL account", "Conta QAL"),
        ("Use the same extension account to connect your apps through QAL Cloud.", "Use a mesma conta da extensão para conectar seus apps pelo QAL Cloud."),
        ("✓ Connected to QAL", "✓ Conectado ao QAL"),
        ("Sign out", "Sair da conta"),
        ("Email", "E-mail"),
        ("Password", "Senha"),
        ("Sign in to QAL", "Entrar no QAL"),
        ("Create account / reset password on the web", "Criar conta / recuperar senha na web"),
        ("Connect on the web; when OAuth finishes, QAL loads your destinations automatically.", "Conecte pela web; quando o OAuth terminar, o QAL carrega seus destinos automaticamente."),
        ("Not connected", "Não conectado"), ("Connect on the web", "Conectar pela web"),
        ("Repository / project / team", "Repositório / projeto / equipe"), ("Refresh", "Atualizar"), ("Disconnect", "Desconectar"), ("Connected apps", "Apps conectados"),
        ("Voice and privacy", "Voz e privacidade"), ("Interface language", "Idioma da interface"), ("Local transcription language", "Idioma da transcrição local"),
        ("Keep WAV files after transcription", "Manter arquivos WAV depois da transcrição"), ("By default, the recording is removed only after transcription completes successfully.", "Por padrão, a gravação é removida somente depois que a transcrição termina com sucesso."),
        ("Open recordings folder", "Abrir pasta de gravações"), ("Local storage", "Armazenamento local"),
        ("Captures and reports stay in memory. Preferences stay in LocalAppData. The QAL session and secrets stay in Windows Credential Manager.", "Capturas e relatórios ficam em memória. Preferências ficam em LocalAppData. Sessão QAL e segredos ficam no Gerenciador de Credenciais do Windows."),
        ("Save", "Salvar"), ("Settings and connections", "Settings e conexões"), ("Collapse", "Recolher"), ("Close", "Fechar"), ("Local history is coming in a later stage.", "Histórico local virá na próxima etapa."), ("Describe what happened in your own words.", "Descreva o que aconteceu com suas próprias palavras."),
        ("Record voice", "Gravar voz"), ("Select object", "Selecionar objeto"), ("Capture screen", "Capturar tela"), ("No object selected", "Nenhum objeto selecionado"), ("No capture yet", "Nenhuma captura ainda"), ("Manual crop (optional)", "Recorte manual (opcional)"),
        ("Structure report →", "Estruturar relatório →"),
        ("AI Assistant · conservative local technical review", "AI Assistant · revisão técnica local conservadora"), ("Connected apps: none · Configure", "Apps conectados: nenhum · Configurar"),
        ("Capture and report stay local until you copy, export or send them.", "Captura e relatório permanecem locais até você copiar, exportar ou enviar."), ("Review tutorial", "Tutorial do Review"), ("Smart region", "Região inteligente"), ("Send summary", "Enviar summary"),
        ("Sign in, start the 3-day trial, or choose a plan.", "Entre, inicie o trial de 3 dias ou escolha um plano."), ("Trial · 3 days", "Trial · 3 dias"), ("Plans", "Planos"),
        ("Use the same QAL extension account.", "Use a mesma conta da extensão QAL."), ("Sign in", "Entrar"), ("Create account / reset password", "Criar conta / recuperar senha"), ("Your account controls trial and paid access; no license key is required.", "Sua conta controla trial e acesso pago; nenhuma chave de licença é necessária."),
        ("QAL PRO · 3 DAYS", "QAL PRO · 3 DIAS"), ("Try the complete flow", "Teste o fluxo completo"), ("Free 3-day trial, no card required. Capture, structure evidence and connect your destinations.", "Trial gratuito de 3 dias, sem cartão. Capture, estruture evidências e conecte seus destinos."),
        ("✓ Standard, Technical and Evidence reports", "✓ Relatórios Standard, Technical e Evidence"), ("✓ Capture and local Evidence Fusion", "✓ Captura e Evidence Fusion local"), ("Start free trial", "Iniciar trial gratuito"), ("Base prices in EUR. Stripe shows supported local currencies at checkout.", "Preços-base em EUR. O Stripe mostra moedas locais compatíveis no checkout."),
        (" / month", " / mês"), ("1 user · complete flow · integrations · local Evidence Fusion.", "1 usuário · fluxo completo · integrações · Evidence Fusion local."), ("Choose Pro", "Escolher Pro"), ("Up to 5 users · shared integrations and destinations.", "Até 5 usuários · integrações e destinos compartilhados."), ("Choose Team", "Escolher Team"), ("I finished · verify access", "Já concluí · verificar acesso"), ("Checking QAL session…", "Verificando sessão QAL…"), ("Supabase authentication · Stripe billing · OAuth protected by QAL Cloud", "Autenticação Supabase · cobrança Stripe · OAuth protegido pelo QAL Cloud"),
        ("Selective crop", "Recorte seletivo"), ("Drag the area · release to capture · Esc cancels", "Arraste a área · solte para fotografar · Esc cancela"), ("Hover and click · right-click cancels", "Passe o mouse e clique · botão direito cancela")
    ];

    /// <summary>
    /// Recurses the logical tree only, so elements created later or reachable only through
    /// templates keep their text until Apply runs again on them. Only plain string content and
    /// tooltips are touched; non-string Content is left alone. A TextBlock with inlines keeps them,
    /// its runs are translated one by one, and values are set as current values so bindings stay.
    /// </summary>
    public static void Apply(DependencyObject root) { if (root is Window w) w.SetCurrentValue(Window.TitleProperty, Translate(w.Title)); if (root is TextBlock t && !string.IsNullOrEmpty(t.Text) && !LogicalTreeHelper.GetChildren(t).OfType<Inline>().Any()) t.SetCurrentValue(TextBlock.TextProperty, Translate(t.Text)); if (root is Run r && !string.IsNullOrEmpty(r.Text)) r.SetCurrentValue(Run.TextProperty, Translate(r.Text)); if (root is ContentControl c && c.Content is string s) c.SetCurrentValue(ContentControl.ContentProperty, Translate(s)); if (root is FrameworkElement f && f.ToolTip is string tip) f.SetCurrentValue(FrameworkElement.ToolTipProperty, Translate(tip)); foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Apply(child); }
    /// <summary>
    /// Does a linear scan with == (ordinal, case-sensitive) and returns the first pair where either
    /// side matches. For example, "Salvar" becomes "Save" under "en", and "Save" becomes "Salvar"
    /// under "pt-BR". A value found in neither column, such as user-entered text, is returned
    /// unchanged.
    /// </summary>
    private static string Translate(string value) { foreach(var pair in Pairs) if(value==pair.English||value==pair.Portuguese) return IsPortuguese?pair.Portuguese:pair.English; return value; }
}
