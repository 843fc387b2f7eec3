<%@ Page Language="C#" MasterPageFile="~/Site.master" AutoEventWireup="true" CodeBehind="i_patch_master.aspx.cs" Inherits="i_patch_master" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Label ID="lbler" runat="server" ForeColor="Red" Visible="false" EnableViewState="false" />
    <asp:GridView ID="gvPatch" runat="server" AutoGenerateColumns="false" DataKeyNames="ModuleName">
        <Columns>
            <asp:BoundField DataField="ModuleName" HeaderText="Module" />
            <asp:BoundField DataField="UpdatedDate" HeaderText="Updated Date" />
            <asp:BoundField DataField="ClientUpdatedDate" HeaderText="Client Updated Date" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Button ID="btnUpdate" runat="server" Text="Update" OnClick="btnUpdate_Click" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
