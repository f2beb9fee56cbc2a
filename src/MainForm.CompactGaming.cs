/*
 * Lays out the gaming page in compact form. It finds controls by their text, tag or a form-field
 * reference, then gives them fixed pixel positions and sizes derived from one clamped content
 * width. On the outer page it first sizes the section tab panel, lays out the General tab by a
 * recursive call and the GPU tab through another method, and then fits the panel to whichever tab
 * is showing. The first run on a page merges the analyze and preferences cards, with the readiness
 * heading, caption and tiles, into a new workflow card and relabels the headers; later runs find
 * the moved controls by those new texts and tags. On General-tab pages the boost, workflow and
 * apply cards are then restacked from their real heights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
 public partial class MainForm
 {
  /// <summary>
  /// The method can run repeatedly on the same page, because each lookup also matches the labels
  /// and tags that an earlier run left behind. The page's Tag picks the path: only the General tab
  /// panel carries "gaming-general-tab", so the recursive call below takes the General-tab
  /// branches.
  /// </summary>
  void ApplyCompactGamingLayoutCore(Control page)
  {
   Label title=page.Controls.OfType<Label>().FirstOrDefault(x=>x.Text=="Gaming performance");
   Label subtitle=page.Controls.OfType<Label>().FirstOrDefault(x=>x.Text.StartsWith("Analyze this gaming setup"));
   bool isGeneralTab=Convert.ToString(page.Tag)=="gaming-general-tab";
   Panel outer=page.Parent as Panel;
   // The available width is the parent's client width when the page has a parent, and the page's
   // own client width otherwise.
   int pw=(!isGeneralTab||outer==null)?(page.Parent==null?page.ClientSize.Width:page.Parent.ClientSize.Width):outer.ClientSize.Width;
   // The content width is the available width less the side margins, clamped to 320..1060
   // (320..950 on the General tab). For example, pw=1000 on the outer page gives min(1060, 892) =
   // 892, and pw=300 gives 320. The three top values are default vertical slots for the boost,
   // workflow and apply cards. The General-tab path later replaces the last two with values
   // computed from actual card heights.
   int left=isGeneralTab?18:54,w=Math.Max(320,Math.Min(isGeneralTab?950:1060,pw-(isGeneralTab?54:108))),boostTop=isGeneralTab?12:132,analyzeTop=isGeneralTab?258:378,improveTop=isGeneralTab?548:668;
   if(!isGeneralTab)
   {
    Panel tabPanel=page.Controls.OfType<Panel>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-section-tabs");
    if(tabPanel!=null)
    {
     // Top-left anchoring keeps the panel from stretching with the page, since its width is set
     // explicitly on every call.
     tabPanel.Anchor=AnchorStyles.Top|AnchorStyles.Left;
     tabPanel.Width=Math.Max(320,pw-tabPanel.Left-24);
     Panel generalTab=tabPanel.Controls.OfType<Panel>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-general-tab");
     Panel gpuTab=tabPanel.Controls.OfType<Panel>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-gpu-tab");
     // The General tab is laid out by calling this method again, which is the General-tab path. Its size
     // is set first so that call reads the right width.
     if(generalTab!=null){if(generalTab.Size!=tabPanel.ClientSize)generalTab.Size=tabPanel.ClientSize;ApplyCompactGamingLayoutCore(generalTab);}
     // The GPU tab gets the same size as the General tab and is laid out by its own method.
     if(gpuTab!=null){if(gpuTab.Size!=tabPanel.ClientSize)gpuTab.Size=tabPanel.ClientSize;ApplyCompactGpuOptimizationLayout(gpuTab);}
     // The panel height follows the tab that AccessibleName marks as showing. It is that tab's
     // lowest child bottom plus 12, or 458 when the tab is missing or has no children.
     Panel activeTab=Convert.ToString(tabPanel.AccessibleName)=="gpu"?gpuTab:generalTab;
     int naturalHeight=activeTab==null?458:activeTab.Controls.Cast<Control>().Select(x=>x.Bottom).DefaultIfEmpty(458).Max()+12;
     if(tabPanel.Height!=naturalHeight)tabPanel.Height=naturalHeight;
     // Changing the panel height changes its client size, so both tabs are resized again to keep
     // filling it.
     if(generalTab!=null&&generalTab.Size!=tabPanel.ClientSize)generalTab.Size=tabPanel.ClientSize;
     if(gpuTab!=null&&gpuTab.Size!=tabPanel.ClientSize)gpuTab.Size=tabPanel.ClientSize;
     Panel strip=page.Controls.OfType<Panel>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-tabs-strip");
     // The strip fills the 28 pixels directly above the tab panel at the same width. It is brought
     // to the front so nothing covers it.
     if(strip!=null){strip.Location=new Point(tabPanel.Left,tabPanel.Top-28);strip.Size=new Size(tabPanel.Width,28);strip.BringToFront();}
    }
   }
   // Title and subtitle keep fixed offsets, and their widths follow the page with a 400-pixel
   // floor.
   if(title!=null)
   {
    title.Location=new Point(30,34);
    title.Size=new Size(Math.Max(400,page.ClientSize.Width-60),52);
    SetContentFont(title,25);
   }
   if(subtitle!=null)
   {
    subtitle.Location=new Point(32,94);
    subtitle.Size=new Size(Math.Max(400,page.ClientSize.Width-64),46);
    SetContentFont(subtitle,11);
   }
   Card[] cards=page.Controls.OfType<Card>().ToArray();
   Card stepWorkflow=cards.FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-step2-workflow");
   // The analyze card is matched only among the page's direct children. It is therefore null once
   // an earlier call has moved it into the workflow card, and it is found again inside that card
   // further down.
   Card analyzeCard=cards.FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text=="STEP 1 · ANALYZE"));
   // On the General tab, any control whose type name is CardIcon inside the nested analyze card is
   // hidden.
   if(isGeneralTab&&stepWorkflow!=null)
   {
    Card nestedAnalyze=Descendants(stepWorkflow).OfType<Card>().FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text=="STEP 1 · ANALYZE"));
    if(nestedAnalyze!=null)
    {
     foreach(Control icon in Descendants(nestedAnalyze).Where(x=>x.GetType().Name=="CardIcon"))
      icon.Visible=false;
    }
   }
   Card preferences=cards.FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text.StartsWith("STEP 3 · CHOOSE")));
   Card legacyReadinessFrame=cards.FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-readiness-frame");
   // This restructuring runs once. The tag on the new workflow card makes later calls find that
   // card and skip this block. Adding a control to another control's collection reparents it, so
   // the analyze and preferences cards leave the page.
   if(stepWorkflow==null&&analyzeCard!=null&&preferences!=null)
   {
    stepWorkflow=new Card{Tag="gaming-step2-workflow"};page.Controls.Add(stepWorkflow);
    stepWorkflow.Controls.Add(analyzeCard);stepWorkflow.Controls.Add(preferences);
    analyzeCard.Flat=true;analyzeCard.BackColor=Color.Transparent;
    preferences.Flat=true;preferences.BackColor=Color.Transparent;
    // The old readiness frame is removed and disposed. Its heading, its caption and the shared
    // readiness tiles move into the workflow card instead.
    if(legacyReadinessFrame!=null){page.Controls.Remove(legacyReadinessFrame);legacyReadinessFrame.Dispose();}
    Label legacyTitle=page.Controls.OfType<Label>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-readiness-heading");
    Label legacyCaption=page.Controls.OfType<Label>().FirstOrDefault(x=>x.Text.StartsWith("These tiles show what Windows reports"));
    Control[] moved=new Control[]{legacyTitle,legacyCaption};
    foreach(Control legacy in moved.Where(x=>x!=null)){page.Controls.Remove(legacy);stepWorkflow.Controls.Add(legacy);}
    if(gamingReadinessPanels!=null)foreach(Panel legacyPanel in gamingReadinessPanels)
     if(legacyPanel!=null){page.Controls.Remove(legacyPanel);stepWorkflow.Controls.Add(legacyPanel);}
    Label analyzeLabel=analyzeCard.Controls.OfType<Label>().FirstOrDefault(x=>x.Text.StartsWith("STEP 1"));
    if(analyzeLabel!=null)analyzeLabel.Visible=false;
    // The renamed headers become the keys for later calls: preferences is found again by "WINDOWS
    // CHANGES", while the readiness heading keeps its tag.
    if(legacyTitle!=null)legacyTitle.Text="READ-ONLY RESULTS";
    Label choiceTitle=preferences.Controls.OfType<Label>().FirstOrDefault(x=>x.Text.StartsWith("STEP 3"));
    if(choiceTitle!=null)choiceTitle.Text="WINDOWS CHANGES";
    Label workflowHeading=new Label{Text="STEP 2 · ANALYZE, REVIEW & CHOOSE",Font=new Font("Segoe UI Semibold",8,FontStyle.Bold),ForeColor=Color.FromArgb(107,187,255),BackColor=Color.Transparent,Tag="gaming-step2-heading",UseMnemonic=false};
    stepWorkflow.Controls.Add(workflowHeading);
   }
   // The card list is read again because the block above may have removed two cards from the page
   // and added the workflow card.
   cards=page.Controls.OfType<Card>().ToArray();
   if(stepWorkflow!=null){
    if(analyzeCard==null)analyzeCard=stepWorkflow.Controls.OfType<Card>().FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text=="STEP 1 · ANALYZE"));
    if(preferences==null)preferences=stepWorkflow.Controls.OfType<Card>().FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text=="WINDOWS CHANGES"));
   }
   // The boost and apply cards match either their old or their new step number. The renaming below
   // turns both into the "STEP 1" and "STEP 3" forms, so later calls still find them.
   Card boosts=cards.FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text.StartsWith("STEP 1 · OPTIONAL"))||x.Controls.OfType<Label>().Any(l=>l.Text.StartsWith("STEP 4 · OPTIONAL")));
   Card apply=cards.FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text.StartsWith("STEP 3 · APPLY"))||x.Controls.OfType<Label>().Any(l=>l.Text.StartsWith("STEP 5 · APPLY")));
   if(boosts!=null)
   {
    boosts.Location=new Point(left,boostTop);
    boosts.Size=new Size(w,234);
    Label[] labels=boosts.Controls.OfType<Label>().ToArray();
    foreach(Label l in labels)
    {
     if(l.Text.StartsWith("STEP 1")||l.Text.StartsWith("STEP 4"))
     {
      l.Text="STEP 1 · OPTIONAL GAMING BOOSTS";
      l.Location=new Point(18,4);l.Size=new Size(Math.Max(240,w-36),16);
      SetContentFont(l,"Segoe UI Semibold",8,FontStyle.Bold);
     }
     else
     {
      l.Location=new Point(18,20);l.Size=new Size(w-36,13);
      SetSmallContentFont(l);
     }
    }
    Control[] cardsToBoost=boosts.Controls.Cast<Control>().Where(c=>Convert.ToString(c.Tag)=="gaming-boost-card").ToArray();
    // Boost cards go in a grid of two columns below 760 pixels of content width and four columns
    // above it.
    int columns=w<760?2:4;
    for(int i=0;i<cardsToBoost.Length;i++)
    {
     Control c=cardsToBoost[i];
     int r=i/columns,col=i%columns;
     // A single leftover card in the last row moves one column to the right. Example: 5 cards in 4
     // columns. Index 4 has r=1 and col=0, and since 5%4==1 and 5/4==1 it is drawn at col 1.
     if(cardsToBoost.Length%columns==1&&r==cardsToBoost.Length/columns) col++;
     // Example with w=892: (892-56)/4 = 209, so the columns start at x=18, 235, 452 and 669. Rows
     // sit 64 pixels apart from y=38, so three rows fit in the 234-pixel card.
     int cardWidth=(w-56)/columns;
     c.Location=new Point(18+col*(cardWidth+8),38+r*64);c.Size=new Size(cardWidth,64);
     // Labels are sorted by Top so the title comes first. The positions assigned here keep that
     // order on later runs.
     Label[] cardLabels=c.Controls.OfType<Label>().OrderBy(x=>x.Top).ToArray();
     if(cardLabels.Length>0){cardLabels[0].Location=new Point(8,3);cardLabels[0].Size=new Size(c.Width-16,15);cardLabels[0].AutoEllipsis=true;SetContentFont(cardLabels[0],"Segoe UI Semibold",8,FontStyle.Bold);}
     if(cardLabels.Length>1){cardLabels[1].Location=new Point(8,18);cardLabels[1].Size=new Size(c.Width-16,12);SetSmallContentFont(cardLabels[1]);cardLabels[1].AutoEllipsis=false;}
     if(cardLabels.Length>2){cardLabels[2].Location=new Point(8,30);cardLabels[2].Size=new Size(c.Width-16,11);SetSmallContentFont(cardLabels[2]);}
     foreach(Control child in c.Controls)
     {
      Button button=child as Button;
      if(button!=null)
      {
       // Buttons share three equal slots, each placed by its order among the card's buttons.
       // "Apply Boost" gets a smaller font.
       int index=Array.IndexOf(c.Controls.OfType<Button>().ToArray(),button);
       int buttonWidth=(c.Width-24)/3;
       button.Location=new Point(8+index*(buttonWidth+2),44);
       button.Size=new Size(buttonWidth,17);
       SetContentFont(button,"Segoe UI Semibold",button.Text=="Apply Boost"?6:7,FontStyle.Regular);
      }
     }
    }
   }
   if(stepWorkflow!=null)
   {
    // Inside the workflow card the heading sits at the top and the analyze strip at y 22..70. The
    // readiness heading and caption follow at 76 and 91, the tiles start at 108 and the
    // preferences card at 180.
    stepWorkflow.Location=new Point(left,analyzeTop);stepWorkflow.Size=new Size(w,278);
    Label stepHeading=stepWorkflow.Controls.OfType<Label>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-step2-heading");
    if(stepHeading!=null){stepHeading.Location=new Point(18,5);stepHeading.Size=new Size(Math.Max(220,w-36),16);
    }
    Label analyzeDescription=analyzeCard==null?null:analyzeCard.Controls.OfType<Label>().FirstOrDefault(x=>x.Text=="Prepare this computer for smoother gaming");
    if(analyzeDescription!=null)
    {
     analyzeDescription.Location=new Point(18,4);
     // A width of w-340 keeps the text clear of the buttons, which start 260 pixels from the
     // analyze card's right edge.
     analyzeDescription.Size=new Size(w-340,20);
     SetContentFont(analyzeDescription,11);
    }
    // The summary text is rewritten only when the summary label already sits inside the analyze
    // card.
    if(gamingSummary!=null&&analyzeCard!=null&&analyzeCard.Controls.Contains(gamingSummary))
    {
     gamingSummary.Text="Checks graphics, display, storage, and background settings. Use the most capable dedicated GPU for demanding games.";
     gamingSummary.Location=new Point(18,26);
     gamingSummary.Size=new Size(w-340,14);
     SetContentFont(gamingSummary,7.5f);
    }
    if(analyzeCard!=null)
    {
     var oldGpuCaption=analyzeCard.Controls.OfType<Label>().FirstOrDefault(x=>x.Text.StartsWith("For demanding games"));
     if(oldGpuCaption!=null)oldGpuCaption.Visible=false;
     analyzeCard.Location=new Point(14,22);
     // The card is sized before its buttons are placed, so the ClientSize read below is already
     // current.
     analyzeCard.Size=new Size(w-28,48);
     foreach(Button analyzeButton in analyzeCard.Controls.OfType<Button>())
     {
      analyzeButton.Anchor=AnchorStyles.Top|AnchorStyles.Left;
      // All buttons are aligned 260 pixels from the card's right edge. The launch button takes the
      // short lower slot at y=23, and any other button takes the taller upper slot at y=2.
      if(object.ReferenceEquals(analyzeButton,gamingLaunchButton))
      {
       analyzeButton.Location=new Point(analyzeCard.ClientSize.Width-260,23);
       analyzeButton.Size=new Size(245,17);
       SetContentFont(analyzeButton,7);
      }
      else
      {
       analyzeButton.Location=new Point(analyzeCard.ClientSize.Width-260,2);
       analyzeButton.Size=new Size(245,23);
       SetContentFont(analyzeButton,8);
      }
     }
    }
    Label readinessHeading=stepWorkflow.Controls.OfType<Label>().FirstOrDefault(x=>Convert.ToString(x.Tag)=="gaming-readiness-heading");
    if(readinessHeading!=null){readinessHeading.Location=new Point(18,76);readinessHeading.Size=new Size(500,15);SetSmallContentFont(readinessHeading);}
    Label readinessCaption=stepWorkflow.Controls.OfType<Label>().FirstOrDefault(x=>x.Text.StartsWith("These tiles show what Windows reports"));
    if(readinessCaption!=null){readinessCaption.Location=new Point(18,91);readinessCaption.Size=new Size(w-36,13);SetSmallContentFont(readinessCaption);}
    // Example with w=892: tileWidth is 277, so the columns start at x=18, 307 and 596. The second
    // row ends at y=176, just above the preferences card at 180.
    int tileWidth=(w-60)/3;
    // Only readiness panels at indices 1, 2, 4, 5, 6 and 7 are placed, in a three-by-two grid
    // ordered by their position in this list. Panels at other indices keep their current bounds.
    // Example: tileIndex 5 has displayed index 3, which is row 1, column 0.
    int[] displayedTiles=new int[]{1,2,4,5,6,7};
    if(gamingReadinessPanels!=null)for(int tileIndex=0;tileIndex<gamingReadinessPanels.Length;tileIndex++)
    {
     Panel tile=gamingReadinessPanels[tileIndex];
     if(tile==null)continue;
     int displayedIndex=Array.IndexOf(displayedTiles,tileIndex);
     if(displayedIndex<0)continue;
     int row=displayedIndex/3,column=displayedIndex%3;
     tile.Location=new Point(18+column*(tileWidth+12),108+row*36);
     tile.Size=new Size(tileWidth,32);
     Label[] tileLabels=tile.Controls.OfType<Label>().ToArray();
     if(tileLabels.Length>0){tileLabels[0].Location=new Point(9,2);tileLabels[0].Size=new Size(tileWidth-18,12);SetContentFont(tileLabels[0],"Segoe UI Semibold",7.5f,FontStyle.Regular);}
     if(tileLabels.Length>1){tileLabels[1].Location=new Point(9,14);tileLabels[1].Size=new Size(tileWidth-18,16);SetContentFont(tileLabels[1],"Segoe UI",7.2f,FontStyle.Regular);}
    }
    if(preferences!=null)
    {
     preferences.Location=new Point(14,180);
     preferences.Size=new Size(w-28,84);
     int preferenceWidth=preferences.ClientSize.Width;
     // Labels that match none of the three expected texts are hidden.
     foreach(Control child in preferences.Controls)
     {
      Label label=child as Label;
      if(label!=null)
      {
       if(label.Text=="WINDOWS CHANGES")
       {
        label.Location=new Point(4,2);label.Size=new Size(Math.Max(180,preferenceWidth-8),15);SetSmallContentFont(label);
       }
       else if(label.Text.StartsWith("Select only what you want"))
       {
        // The width leaves about 330 pixels on the right for the "Both choices are optional."
        // note, which starts at preferenceWidth-304.
        label.Location=new Point(4,18);label.Size=new Size(Math.Max(100,preferenceWidth-330),15);SetContentFont(label,8);
       }
       else if(label.Text=="Both choices are optional.")
       {
        label.Location=new Point(Math.Max(4,preferenceWidth-304),18);label.Size=new Size(Math.Min(300,preferenceWidth-8),14);SetSmallContentFont(label);
       }
       else label.Visible=false;
      }
     }
     if(gamingImprovementPanels!=null)
     {
      // Only improvement options 0 and 3 are placed, side by side. The check, title and state
      // arrays are indexed with the same slots, so they need at least four entries. Example: a
      // client width of 864 gives optionWidth 416, with the second option at x=436.
      foreach(int index in new int[]{0,3})
      {
       Panel panel=gamingImprovementPanels[index];
       if(panel==null)continue;
       int column=index==0?0:1,optionWidth=(preferenceWidth-32)/2;
       panel.Location=new Point(4+column*(optionWidth+16),39);
       panel.Size=new Size(optionWidth,38);
       if(gamingChecks[index]!=null)gamingChecks[index].Location=new Point(8,10);
       if(gamingImprovementTitles[index]!=null)
        {gamingImprovementTitles[index].Location=new Point(34,4);gamingImprovementTitles[index].Size=new Size(optionWidth-50,14);SetContentFont(gamingImprovementTitles[index],8);}
       // The state label keeps whatever font style it already has; only the family and size are
       // set.
       if(gamingImprovementStates[index]!=null){gamingImprovementStates[index].Location=new Point(34,19);gamingImprovementStates[index].Size=new Size(optionWidth-50,13);SetContentFont(gamingImprovementStates[index],"Segoe UI",7.2f,gamingImprovementStates[index].Font.Style);}
      }
     }
    }
    // The apply card is laid out in this branch only when a workflow card exists. The left column,
    // from x=16, holds the step text and buttons. The right column, from x=274, holds the
    // related-settings heading and the session tools.
    if(apply!=null)
    {
     apply.Location=new Point(left,improveTop);
     apply.Size=new Size(w,116);
     foreach(Control child in apply.Controls)
     {
      Label label=child as Label;
      if(label!=null)
      {
       if(label.Text.StartsWith("STEP 3")||label.Text.StartsWith("STEP 5"))
       {
        // The new header still starts with "STEP 3 · APPLY", so the lookup above keeps matching
        // it.
        label.Text="STEP 3 · APPLY OR UNDO";label.Location=new Point(16,7);label.Size=new Size(255,15);SetSmallContentFont(label);
       }
       else if(label.Text=="RELATED WINDOWS SETTINGS"){label.Location=new Point(274,7);label.Size=new Size(Math.Max(100,w-292),15);SetSmallContentFont(label);}
       else if(label.Text.StartsWith("Only the boxes")){label.Location=new Point(16,25);label.Size=new Size(Math.Min(250,w-32),44);SetContentFont(label,7.5f);}
       else if(label.Text=="Choose a shortcut to review Windows options."){label.Location=new Point(274,21);label.Size=new Size(Math.Max(100,w-292),12);SetSmallContentFont(label);}
       else label.Visible=false;
      }
      else if(child is Button)
      {
       Button button=(Button)child;
       // The apply and undo buttons are recognised by reference to the form's fields, not by their
       // text.
       if(button==gamingApply){button.Location=new Point(16,73);button.Size=new Size(Math.Min(220,w-32),18);SetContentFont(button,"Segoe UI Semibold",7,FontStyle.Regular);}
       else if(button==gamingUndo){button.Location=new Point(16,94);button.Size=new Size(Math.Min(220,w-32),18);SetContentFont(button,"Segoe UI Semibold",7,FontStyle.Regular);}
       else
       {
        int sessionIndex=gamingSessionTools==null?-1:Array.IndexOf(gamingSessionTools,button);
        if(sessionIndex>=0)
        {
         // Session tools fill three columns. Example with w=892: sessionWidth is 194, so x = 274,
         // 480 and 686, with rows 18 pixels apart from y=39.
         int column=sessionIndex%3,row=sessionIndex/3,sessionWidth=(w-310)/3;
         button.Location=new Point(274+column*(sessionWidth+12),39+row*18);button.Size=new Size(sessionWidth,16);SetContentFont(button,"Segoe UI Semibold",7.5f,FontStyle.Regular);
        }
       }
      }
     }
    }
   }
   if(isGeneralTab)
   {
    // The header text matched here was set by the boost layout earlier in this same call.
    Card boostCard=cards.FirstOrDefault(x=>x.Controls.OfType<Label>().Any(l=>l.Text.StartsWith("STEP 1 · OPTIONAL GAMING BOOSTS")));
    // In the General-tab layout, boosts use three columns on wide pages instead of four.
    int columns=w<760?2:3;
    if(boostCard!=null)
    {
     Control[] boostsToLayout=boostCard.Controls.Cast<Control>().Where(c=>Convert.ToString(c.Tag)=="gaming-boost-card").ToArray();
     // The row count is rounded up: 7 boosts in 3 columns give 3 rows, so the card height is
     // 47+3*61 = 230. This overwrites the grid placement made above, without the leftover-card
     // shift. Fonts set above stay as they are.
     int boostRows=(boostsToLayout.Length+columns-1)/columns;
     int boostWidth=(w-56)/columns;
     for(int i=0;i<boostsToLayout.Length;i++)
     {
      int row=i/columns,column=i%columns;
      Control c=boostsToLayout[i];
      c.Location=new Point(18+column*(boostWidth+8),35+row*61);
      c.Size=new Size(boostWidth,60);
      Label[] labels=c.Controls.OfType<Label>().OrderBy(x=>x.Top).ToArray();
      if(labels.Length>0){labels[0].Location=new Point(8,2);labels[0].Size=new Size(boostWidth-16,14);}
      if(labels.Length>1){labels[1].Location=new Point(8,16);labels[1].Size=new Size(boostWidth-16,12);}
      if(labels.Length>2){labels[2].Location=new Point(8,28);labels[2].Size=new Size(boostWidth-16,11);}
      foreach(Button b in c.Controls.OfType<Button>())
      {
       int index=Array.IndexOf(c.Controls.OfType<Button>().ToArray(),b);
       int bw=(boostWidth-24)/3;
       b.Location=new Point(8+index*(bw+2),42);b.Size=new Size(bw,16);
       SetContentFont(b,"Segoe UI Semibold",b.Text=="Apply Boost"?6:7,FontStyle.Regular);
      }
     }
     boostCard.Height=47+boostRows*61;
    }
    // The later cards stack under the boost card's real height with 8-pixel gaps. Example:
    // boostTop 12 plus height 230 puts the workflow at 250, and the apply card at 250+256+8 = 514.
    if(boostCard!=null)analyzeTop=boostCard.Bottom+8;
    if(stepWorkflow!=null){stepWorkflow.Location=new Point(left,analyzeTop);stepWorkflow.Height=256;if(preferences!=null){preferences.Location=new Point(14,176);preferences.Height=80;}}
    if(stepWorkflow!=null)improveTop=stepWorkflow.Bottom+8;
    if(apply!=null)
    {
     apply.Location=new Point(left,improveTop);apply.Height=100;
     foreach(Control child in apply.Controls)
     {
      Label label=child as Label;
      if(label!=null&&label.Text.StartsWith("Only the boxes"))label.Size=new Size(Math.Min(250,w-32),42);
      else if(label!=null&&label.Text=="Choose a shortcut to review Windows options.")label.Location=new Point(274,20);
      else if(child is Button)
      {
       Button button=(Button)child;
       if(button==gamingApply)
       {
        button.Text="Apply changes";
        // Apply and undo sit side by side. Example with w=846: (846-44)/2 = 401, so each button is
        // 125 wide and undo starts at x=149, 8 pixels after apply.
        button.Location=new Point(16,74);button.Size=new Size(Math.Min(125,(w-44)/2),18);
       }
       else if(button==gamingUndo)
       {
        button.Location=new Point(Math.Min(149,20+(w-44)/2),74);button.Size=new Size(Math.Min(125,(w-44)/2),18);
       }
       else
       {
        int sessionIndex=gamingSessionTools==null?-1:Array.IndexOf(gamingSessionTools,button);
        if(sessionIndex>=0)
        {
         int column=sessionIndex%3,row=sessionIndex/3,sessionWidth=(w-310)/3;
         // Session tools use tighter 15-pixel rows here so they fit the shorter 100-pixel apply
         // card.
         button.Location=new Point(274+column*(sessionWidth+12),35+row*15);button.Size=new Size(sessionWidth,14);
        }
       }
      }
     }
    }
   }
   // Called last, after every card has its final bounds.
   ClampCardIcons(page);
  }
 }
}
