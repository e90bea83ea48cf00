// Stand-in for Syncfusion.Blazor: saves a file a grid exported (ExportToExcelAsync).
export function download(name, base64, type) {
    const link = document.createElement('a');
    link.href = 'data:' + type + ';base64,' + base64;
    link.download = name;
    document.body.appendChild(link);
    link.click();
    link.remove();
}
