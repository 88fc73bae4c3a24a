/*
 * Implements a standalone, draggable tutorial window that pages through one of three fixed lists
 * of Portuguese steps, chosen by the topic passed to the constructor. Render copies the current
 * step into the named elements from the XAML. It also sets the step badge and the Back/Next state,
 * and rebuilds the row of progress dots. The click handlers move the index one step at a time and
 * call Render again. Next on the last step closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QalDesktop.App;
public partial class TutorialWindow : Window
{
  /// <summary>
  /// Section fills the window heading, and Tip is shown with a "Dica: " prefix.
  /// </summary>
  sealed record TutorialStep(string Section,string Title,string Body,string Tip);
  static readonly TutorialStep[] CaptureSteps=
  [
    new("Capture","Descreva o problema","Digite o que aconteceu ou clique em Gravar voz. Ao parar, o QAL transcreve o áudio para o campo de descrição.","Fale naturalmente; você pode corrigir o texto antes de gerar."),
    new("Capture","Selecione o objeto","O QAL destaca controles do Windows sob o mouse. Clique uma vez para selecionar; esse clique é bloqueado e não ativa o controle.","Selecione o botão, texto ou campo mais relacionado ao problema."),
    new("Capture","Capture a evidência","Capturar tela cria uma imagem limpa. O objeto selecionado é marcado na cópia de evidência e gera um smart crop automático.","O recorte manual é opcional e não substitui o seletor."),
    new("Capture","Estruture o relatório","Clique em Estruturar relatório para abrir o Review ao lado com as versões Standard, Technical e Evidence.","Revise o texto antes de copiar, baixar ou enviar para outro app.")
  ];
  static readonly TutorialStep[] ReviewSteps=
  [
    new("Review","Escolha o nível de detalhe","Standard é direto, Technical inclui contexto do Windows e Evidence reúne a parte visual da captura.","Use Technical ao conversar com desenvolvimento."),
    new("Review","Confira as hipóteses","As áreas de investigação sugeridas são pistas conservadoras, nunca uma causa raiz afirmada sem prova.","Edite a descrição e gere novamente se algo estiver impreciso."),
    new("Review","Copie ou baixe","Copy leva o texto atual. Copiar imagem + relatório publica os dois formatos no clipboard. Download cria Markdown ou HTML.","Alguns chats aceitam texto e imagem em colagens separadas."),
    new("Review","Conecte seus apps","Abra Settings no painel principal para configurar GitHub, Jira, Linear e GitLab com teste de credencial.","Os tokens ficam no Gerenciador de Credenciais do Windows.")
  ];
  static readonly TutorialStep[] ConnectionSteps=
  [
    new("Connections","Entre na conta QAL","Na aba Conta, use o mesmo login da extensão. As conexões pertencem à sua conta ou workspace do QAL Cloud.","É necessário ter acesso QAL ativo para usar os conectores."),
    new("Connections","Conecte pela web","Escolha GitHub, Jira, Linear, GitLab ou Azure DevOps e clique em Conectar pela web. O navegador abre a autorização oficial do serviço.","Volte ao QAL depois de concluir o OAuth; ele detecta a conexão automaticamente."),
    new("Connections","Escolha o destino","Após conectar, o QAL carrega automaticamente seus repositórios, projetos ou equipes. Se houver só um, ele já fica selecionado.","Quando houver vários, escolha um; a seleção é salva automaticamente."),
    new("Connections","Confira no painel","Apps conectados e seus destinos aparecem na parte inferior de Connections e no rodapé do painel principal.","Use Desconectar para revogar a integração no QAL Cloud.")
  ];
  /// <summary>
  /// The array chosen at construction, plus the zero-based position within it. Each topic list has
  /// four steps.
  /// </summary>
  readonly TutorialStep[] steps;int index;
  /// <summary>
  /// Review and Connections select their own lists, and any other topic value falls back to the
  /// capture steps.
  /// </summary>
  public TutorialWindow(TutorialTopic topic){InitializeComponent();steps=topic is TutorialTopic.Review?ReviewSteps:topic is TutorialTopic.Connections?ConnectionSteps:CaptureSteps;Render();}
  /// <summary>
  /// The badge shows a one-based position, so index 0 of 4 reads "PASSO 1 DE 4".
  /// </summary>
  void Render(){var s=steps[index];TitleText.Text=s.Section;StepBadge.Text=$"PASSO {index+1} DE {steps.Length}";StepTitle.Text=s.Title;StepBody.Text=s.Body;TipText.Text="Dica: "+s.Tip;
   BackButton.IsEnabled=index>0;NextButton.Content=index==steps.Length-1?"Concluir ✓":"Próximo →";Dots.Children.Clear();
   // Dots are rebuilt on every render. The current step gets a 24 px purple pill and the others
   // get 8 px grey dots, so with index 1 of 4 the widths are 8, 24, 8, 8.
   for(var i=0;i<steps.Length;i++) Dots.Children.Add(new Border{Width=i==index?24:8,Height=8,CornerRadius=new(4),Margin=new(4,0,4,0),Background=new SolidColorBrush(i==index?Color.FromRgb(111,92,255):Color.FromRgb(62,68,82))});}
  void Back_Click(object sender,RoutedEventArgs e){if(index>0){index--;Render();}}
  /// <summary>
  /// On the last step Next closes the window instead of advancing, which keeps index within the
  /// array.
  /// </summary>
  void Next_Click(object sender,RoutedEventArgs e){if(index==steps.Length-1)Close();else {index++;Render();}}
  void Close_Click(object sender,RoutedEventArgs e)=>Close();
  /// <summary>
  /// DragMove only works while the left button is held down, so the pressed-state check guards the
  /// call.
  /// </summary>
  void TutorialHeader_MouseLeftButtonDown(object sender,System.Windows.Input.MouseButtonEventArgs e){if(e.ButtonState==System.Windows.Input.MouseButtonState.Pressed)DragMove();}
}
