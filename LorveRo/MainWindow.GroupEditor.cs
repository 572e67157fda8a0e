using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Win32 = Microsoft.Win32;
using SysCtl = System.Windows.Controls;
using SysShapes = System.Windows.Shapes;
using LorveRo.Playback;
using LorveRo.Library;
using LorveRo.Controls;
using LorveRo.Model;

namespace LorveRo;

public partial class MainWindow
{
    /* nap tung file vao o hieu ung */
    async Task FillFxAsync(List<string> files, List<int> slots, bool replaceAll)                                            
    {
        // The flag is set for the whole batch and cleared in finally, so a throw from a load does
        // not leave it set.
        _fxLoading=true;
        try
        {
            // Files beyond the number of slots are ignored. Slots beyond the number of files are
            // cleared only when replaceAll is set.
            int n=Math.Min(files.Count,slots.Count);
            ShowToast($"Đang nạp {n} hiệu ứng…");
            List<string> old=[]; List<int> done=[]; List<string> bad=[];
            for(int i=0;i<n;i++)
            {
                int s=slots[i];
                // The previous path is read before loading, because the load can replace it. After
                // a successful load it is queued for deletion.
                string? prev=C.Fx[s].FilePath;                                                           
                // A non-null result counts as a failure. The file name is reported and the slot's
                // old path is not queued.
                if(await LoadFxInto(s,files[i])!=null) bad.Add(Path.GetFileName(files[i]));              
                else { if(prev!=null) old.Add(prev); done.Add(s); }                                      
            }
            if(replaceAll)                                                                               
                foreach(int s in slots.Skip(n)) if(!C.Fx[s].Empty) ClearFxSlot(C.Fx[s],old,false);       
            // Unused files are deleted last, after the new assignment is saved and the labels are
            // updated.
            SaveFx(); UpdateFxLabels(); DeleteUnusedFxFiles(old);                                        
            string msg=done.Count>0?$"Đã gán {done.Count} hiệu ứng vào phím {KeyList(done)}":"Chưa gán được hiệu ứng nào";
            // At most three failed names are listed. Example: 5 failures show the count 5, then
            // the first three names and "…".
            if(bad.Count>0) msg+=$" · {bad.Count} file không phát được: {string.Join(", ",bad.Take(3))}{(bad.Count>3?"…":"")}";
            ShowToast(msg,bad.Count>0||done.Count==0?ToastKind.Warn:ToastKind.Normal);                
        }
        finally { _fxLoading=false; }
    }

    static string KeyList(List<int> slots)
    {
        var k=slots.Select(s=>s+1).OrderBy(k=>k).ToList();
        // Keys are shown 1-based and sorted. Three or more consecutive keys collapse to a range.
        // Example: slots 2, 0, 1 give "1–3", slots 0, 1 give "1, 2", and slots 0, 2 give "1, 3".
        return k.Count>2 && k[^1]-k[0]==k.Count-1 ? $"{k[0]}–{k[^1]}" : string.Join(", ",k);
    }

    /* Sua danh sach nhom: 2 cot chon BAI roi dua sang nhom/ra khoi nhom */
    void OpenGroupEditor(Group g)
    {
        // The group is looked up again by key. If it has been removed, no editor opens.
        var grp=FindGroup(g.Key); if(grp==null)return;
        // The lists grow with the window but stay at least 240 tall. Example: a 900-tall window
        // gives 520, and a 500-tall one gives 240.
        double listHeight=Math.Max(240,ActualHeight-380);
        var title=Ui.T("",18,"Ink",FontWeights.Bold,true);title.VerticalAlignment=VerticalAlignment.Center;
        var done=Ui.Btn("Primary",Ui.IconText("check","Xong"),CloseModal);    
        var head=new DockPanel{Margin=new Thickness(0,0,0,4)};DockPanel.SetDock(done,Dock.Right);head.Children.Add(done);head.Children.Add(title);
        var hint=Ui.T("Kéo bài từ trái sang phải để thêm vào nhóm, thả vào đúng chỗ trong chương trình; kéo về trái để bỏ. Giữ Ctrl hoặc Shift khi bấm để chọn nhiều bài; bấm đúp một bài để chuyển nhanh sang bên kia. Thay đổi lưu ngay.",13,"Ink2",null,false,true);
        hint.Margin=new Thickness(0,0,0,12);

        /* nguon ben trai: "Tat ca bai" + cac nhom khac */
        var sources=Catalog.Chips.ToList();
        // The edited group is not among its own sources. The combo box items are added in this
        // list's order, so SelectedIndex indexes sources.
        sources.AddRange(_groups.Where(x=>x.Key!=grp.Key).Select(x=>(x.Key,"Nhóm "+x.Name)));
        var src=new ComboBox{Height=30,FontSize=13,Width=180,Margin=new Thickness(0,0,6,0)};
        foreach(var (_,lbl) in sources)src.Items.Add(lbl);src.SelectedIndex=0;
        var (finder,leftFind)=FindBox("Tìm trong kho…");
        var hideIn=new CheckBox{Content="Ẩn bài đã có trong nhóm",FontSize=12.5,Margin=new Thickness(0,6,0,6)};
        var left=PickList(listHeight);
        var leftHead=Ui.T("",13,"AmberText",FontWeights.Bold);
        var selRow=new DockPanel{Margin=new Thickness(0,0,0,6),Height=26};
        var leftSel=Ui.Btn("HBtn","Chọn hết",()=>left.SelectAll());DockPanel.SetDock(leftSel,Dock.Right);selRow.Children.Add(leftSel);
        leftHead.VerticalAlignment=VerticalAlignment.Center;selRow.Children.Add(leftHead);
        var top=new DockPanel();DockPanel.SetDock(src,Dock.Left);top.Children.Add(src);top.Children.Add(finder);
        var colL=Ui.Col(selRow,top,hideIn,left);

        /* ben phai: bai trong nhom + nut sap xep */
        var (finder2,rightFind)=FindBox("Tìm trong nhóm…");
        var right=PickList(listHeight);
        var rightHead=Ui.T("",13,"GreenText",FontWeights.Bold);
        rightHead.VerticalAlignment=VerticalAlignment.Center;
        var upBtn=Ui.IconBtn("HBtn","chev-up",()=>GroupEdShift(-1),"Đưa bài đang chọn lên (Ctrl+↑)");
        var downBtn=Ui.IconBtn("HBtn","chev-down",()=>GroupEdShift(1),"Đưa bài đang chọn xuống (Ctrl+↓)");
        var rightSel=Ui.Btn("HBtn","Chọn hết",()=>right.SelectAll());
        upBtn.Width=downBtn.Width=30;
        var rightRow=Ui.Row(4,upBtn,downBtn,rightSel);
        var rselRow=new DockPanel{Margin=new Thickness(0,0,0,6),Height=26};
        DockPanel.SetDock(rightRow,Dock.Right);rselRow.Children.Add(rightRow);rselRow.Children.Add(rightHead);
        var drag=Ui.T("Kéo lên, xuống để đổi thứ tự. Delete: bỏ bài đang chọn khỏi nhóm",12.5,"Ink2",italic:true);
        drag.Margin=new Thickness(0,7,0,7);               /* dong "Keo len xuong de doi thu tu" */
        /* vach mau chi diem se chen khi keo tha vao danh sach nhom */
        var dropBar=new System.Windows.Controls.Border{Height=3,CornerRadius=new(1.5),VerticalAlignment=VerticalAlignment.Top,IsHitTestVisible=false,Visibility=Visibility.Collapsed};
        dropBar.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,"Green2");
        // The drop bar shares the list's grid cell and lies over it. It is not hit-testable, so
        // drags and clicks reach the list.
        var rightHost=new Grid();rightHost.Children.Add(right);rightHost.Children.Add(dropBar);
        var colR=Ui.Col(rselRow,finder2,drag,rightHost);

        /* cot giua: dua sang / dua ra */
        var add=Ui.Btn("Primary",Ui.IconText("chev-right","Thêm vào nhóm",15,4),null);        
        var remove=Ui.Btn("Secondary",Ui.IconText("chev-left","Bỏ khỏi nhóm",15,4),null);     
        add.Margin=new Thickness(0,0,0,10);add.HorizontalAlignment=remove.HorizontalAlignment=HorizontalAlignment.Stretch;
        var midCol=Ui.Col(add,remove);midCol.VerticalAlignment=VerticalAlignment.Center;midCol.Margin=new Thickness(14,60,14,0);

        var grid=new Grid();
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        Grid.SetColumn(midCol,1);Grid.SetColumn(colR,2);
        grid.Children.Add(colL);grid.Children.Add(midCol);grid.Children.Add(colR);

        var status=Ui.T("",13,"Ink2",italic:true);status.VerticalAlignment=VerticalAlignment.Center;
        /* xep ca nhom vao cuoi hang cho / thay ca hang cho bang nhom */
        var queueBtn=Ui.Btn("Secondary",Ui.IconText("list-plus","Xếp cả nhóm vào hàng chờ"),
            ()=>GroupEdQueue(false),"Thêm các bài của nhóm vào cuối hàng chờ, đúng thứ tự trong nhóm. Bài đã có trong hàng chờ bỏ qua");
        var replaceBtn=Ui.Btn("Secondary","Thay hàng chờ bằng nhóm này…",
            ()=>GroupEdQueue(true),"Bỏ hàng chờ hiện tại, xếp các bài của nhóm vào theo đúng thứ tự. Hỏi lại trước khi thay");
        var qrow=Ui.Row(8,queueBtn,replaceBtn);DockPanel.SetDock(qrow,Dock.Right);
        var foot=new DockPanel{Margin=new Thickness(0,12,0,0)};foot.Children.Add(qrow);foot.Children.Add(status);

        src.SelectionChanged+=(_,_)=>RefreshGroupEditor();
        leftFind.TextChanged+=(_,_)=>RefreshGroupEditor();
        rightFind.TextChanged+=(_,_)=>RefreshGroupEditor();
        hideIn.Click+=(_,_)=>RefreshGroupEditor();

        left.SelectionChanged+=(_,_)=>UpdateGroupEdButtons();
        right.SelectionChanged+=(_,_)=>UpdateGroupEdButtons();

        add.Click+=(_,_)=>GroupEdAdd(Picked(left));
        remove.Click+=(_,_)=>GroupEdRemove(Picked(right));
        left.MouseDoubleClick+=(_,e)=>{ var t=ItemUnder(left,e);if(t!=null)GroupEdAdd(new[]{t}); };
        right.MouseDoubleClick+=(_,e)=>{ var t=ItemUnder(right,e);if(t!=null)GroupEdRemove(new[]{t}); };

        // Left drags carry PickAdd, and right drags carry PickRemove and PickMove. The left list
        // accepts only PickRemove, so a drag inside the left list is refused.
        WirePickDrag(left,PickAdd);
        WirePickDrag(right,PickRemove,PickMove);
        /* drop len cot phai: noi bat + vach mau ve diem se chen vao; tha o dau thi chen vao do (them tu cot trai hay doi thu tu deu chon dung cho) */
        WireGroupDrop(right,dropBar);
        WirePickDrop(left,PickRemove,GroupEdRemove);

        // The close callback clears _ged, which every editor handler checks, then re-renders the
        // library.
        ShowModal(Ui.Col(head,hint,grid,foot),1180,()=>{ _ged=null;RenderLib(false); });
        _ged=new GroupEd{G=grp,Left=left,Right=right,LeftFind=leftFind,
                         RightFind=rightFind,Source=src,HideIn=hideIn,Title=title,
                         LeftHead=leftHead,RightHead=rightHead,Status=status,
                         AddBtn=add,RemoveBtn=remove,UpBtn=upBtn,DownBtn=downBtn,
                         QueueBtn=queueBtn,ReplaceBtn=replaceBtn,Sources=sources};
        // The first fill runs only after _ged is set, since RefreshGroupEditor returns early
        // without it.
        RefreshGroupEditor();
    }

    static ListBox PickList(double height)
    {
        var l=new ListBox{Height=height};
        l.SetResourceReference(FrameworkElement.StyleProperty,"PickList");
        return l;
    }

    static (FrameworkElement,TextBox) FindBox(string placeholder)
    {
        var box=new TextBox{Height=30,FontSize=13.5};
        var hint=new StackPanel{Orientation=Orientation.Horizontal,IsHitTestVisible=false,
                                Margin=new(10,0,0,0),VerticalAlignment=VerticalAlignment.Center};
        var ic=Ui.Icon("search",14);ic.SetResourceReference(IconView.ForegroundProperty,"Muted");
        ic.Margin=new(0,0,6,0);hint.Children.Add(ic);hint.Children.Add(Ui.T(placeholder,13.5,"Muted"));
        // The placeholder shows only while the box is empty. The box starts empty, so the
        // placeholder starts visible.
        box.TextChanged+=(_,_)=>hint.Visibility=box.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
        var g=new Grid();g.Children.Add(box);g.Children.Add(hint);return (g,box);
    }

    /* cac bai dang chon, theo thu tu trong danh sach */
    static List<Track> Picked(ListBox lb)
    {
        var pick=lb.SelectedItems.OfType<PickItem>().ToHashSet();
        return lb.Items.OfType<PickItem>().Where(pick.Contains).Select(x=>x.T).ToList();
    }

    /* bai nam duoi cho bam; null neu bam ra ngoai cac dong */
    static Track? ItemUnder(ListBox lb,MouseButtonEventArgs e)
    {
        // ContainerFromElement maps the clicked element to its row. A click outside any row finds
        // no ListBoxItem and gives null.
        return e.OriginalSource is DependencyObject d
            && ItemsControl.ContainerFromElement(lb,d) is ListBoxItem{Content:PickItem p}
                ? p.T : null;
    }

    /* goi lai sau moi lan doi nguon/tu khoa/bo loc */
    void RefreshGroupEditor(IReadOnlyCollection<Track>? rightSelect=null) 
    {
        if(_ged is not {} ed)return;
        string key=ed.G.Key;
        // A SelectedIndex of -1 falls back to the first source.
        var (srcKey,srcLabel)=ed.Sources[Math.Max(0,ed.Source.SelectedIndex)]; 
        // When no group has this key, the source is a catalog chip, listed from the library sorted
        // by SearchKey.
        var src=FindGroup(srcKey);
        /* cot trai: bai cua nguon dang chon, loc theo tu khoa */
        IEnumerable<Track> pool=src==null
            ?_lib.Tracks.Where(t=>MusicLibrary.InChip(t,srcKey)).OrderBy(t=>t.SearchKey,StringComparer.Ordinal)
            :GroupTracks(src);
        var left=pool.Where(t=>MatchesSearch(t,ed.LeftFind.Text)
                               && !(ed.HideIn.IsChecked==true && t.Tags.Contains(key))).ToList();
        /* cot phai: bai trong nhom kem so thu tu (tinh tren ca nhom, khong theo loc) */
        var inGroup=GroupTracks(ed.G);
        // Numbers are 1-based positions in the whole group, so the search does not renumber.
        // Example: in group A, B, C, a search matching only C still shows C as 3.
        var idx=inGroup.Select((t,i)=>(t,i)).ToDictionary(x=>x.t,x=>x.i+1);
        var right=inGroup.Where(t=>MatchesSearch(t,ed.RightFind.Text)).ToList();
        
        SetPickItems(ed.Left, left.Select(t=>new PickItem{T=t,In=t.Tags.Contains(key)}), null);
        // Only the right list can be given an explicit selection. The left list keeps what was
        // already selected.
        SetPickItems(ed.Right, right.Select(t=>new PickItem{T=t,No=idx[t]}), rightSelect);

        ed.Title.Text="Sửa danh sách nhóm “"+ed.G.Name+"”";
        ed.LeftHead.Text=(srcKey=="all"?"TẤT CẢ BÀI":srcLabel.ToUpperInvariant())+" · "+left.Count+" bài";
        ed.RightHead.Text="TRONG NHÓM · "+inGroup.Count+" bài · "+Text.Fmt(inGroup.Sum(t=>t.Len),false);
        ed.ReplaceBtn.IsEnabled=inGroup.Count>0;
        // Queueing is offered only if some group track is neither queued nor sounding.
        ed.QueueBtn.IsEnabled=inGroup.Any(t=>!C.Queue.Contains(t) && !C.IsSounding(t));            
        ed.QueueBtn.ToolTip=inGroup.Count>0 && !ed.QueueBtn.IsEnabled ? "Mọi bài của nhóm đã ở trong hàng chờ (hoặc đang phát)" : "Thêm các bài của nhóm vào cuối hàng chờ, đúng thứ tự trong nhóm. Bài đã có trong hàng chờ bỏ qua";
        UpdateGroupEdButtons();
    }

}
